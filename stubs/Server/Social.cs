// Stand-in for the broker backend the app talks to; not the real server.
// Copy trading (masters, subscriptions, mirrored legs, fees) and social (feed, comments, likes, follows, DMs, images).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DorlaZo.StandIn.Server;

using static J;

sealed class Master
{
	public long Login; public string? Name, Bio, LogoUrl; public bool Verified, Open = true, IsMaster = true, Public = true; public string[] StyleFlags = Array.Empty<string>(); public long[] AllowedLogins = Array.Empty<long>();
	public double FeePercent, Drift = 0.0005, Vol = 0.01; public string FeePeriod = "monthly"; public int HistoryDays = 90, FollowersBase;
	[JsonIgnore] public List<KeyValuePair<DateTime, double>> Curve = new();
}
sealed class Sub // serialized as is; MasterName/LivePnl/OpenCopies are refreshed before each answer
{
	public long Follower, Master; public string Sizing = "proportional"; public double Value = 1, MaxLotPerTrade, MaxDrawdownPercent, StartEquity; public int MaxOpenPositions, OpenCopies;
	public bool CopySlTp = true, Enabled = true, Halted; public double? EquityFloor, LivePnl; public string? HaltReason, MasterName;
	public Sub Clone() => (Sub)MemberwiseClone();
}
sealed class Attempt { public long Follower, Master; public string? MasterName, Side, Result; public long? MasterTicket, Ticket, TimeMs; public string Action = "open", Symbol = "", Reason = ""; public double MasterLots, Lots; public bool Copied; }
sealed class Fee { public long Master, Follower; public double CumProfit, AccruedFee; }
sealed class FeeStmt { public long Master, Follower; public double Profit, Fee, MasterReceived, FollowerCharged; public string Period = "", Result = "ok", Time = ""; }
sealed class CopyAlert { public long Follower, Master, TimeMs; public string Kind = "", Reason = ""; }
sealed class Post { public long Id, Author, TimeMs; public string? Text, Image, Link; public long? Mention; public int? Ticket; public JsonElement? Attachment; public HashSet<long> Likes = new(); }
sealed class Comment { public long Id, PostId, Author, TimeMs; public string Text = ""; }
sealed class Dm { public long Id, From, To, TimeMs; public string Text = ""; public bool Read; }

sealed partial class State
{
	public readonly Dictionary<long, Master> Masters = new();
	public readonly List<Sub> Subs = new();
	public readonly List<Attempt> Attempts = new();
	public readonly Dictionary<(long, long), Fee> Fees = new();
	public readonly List<FeeStmt> FeeStmts = new();
	public readonly List<CopyAlert> CopyAlerts = new();
	public readonly List<Post> Posts = new();
	public readonly List<Comment> Comments = new();
	public readonly HashSet<(long, long)> Follows = new(); // (follower, followed)
	public readonly List<Dm> Dms = new();
	public readonly Dictionary<string, (string Ct, byte[] Data)> Media = new();
	public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	void LoadSocial(DateTime now)
	{
		foreach (var m in Seed["masters"]!.Deserialize<List<Master>>(BackendStandIn.Json)!) // daily equity curve ending at today's equity
		{
			var rng = new Random(Hash(m.Login)); var e = new double[m.HistoryDays + 1]; e[0] = 1;
			for (int i = 1; i <= m.HistoryDays; i++) e[i] = e[i - 1] * Math.Exp(m.Drift + m.Vol * Gauss(rng));
			var k = Metrics(Accts[m.Login]).Equity / e[^1];
			for (int i = 0; i < e.Length; i++) m.Curve.Add(new(now.Date.AddDays(i - m.HistoryDays - 1), R2(e[i] * k)));
			Masters[m.Login] = m;
		}
		foreach (var s in Seed["subscriptions"]!.Deserialize<List<Sub>>(BackendStandIn.Json)!) { s.StartEquity = Metrics(Accts[s.Follower]).Equity; Subs.Add(s); }
		foreach (var f in Arr(Seed["follows"])) Follows.Add(((long)f[0]!, (long)f[1]!));
		long Ago(JsonNode n) => Ms(now.AddMinutes(-(double)n["minutesAgo"]!));
		foreach (var p in Arr(Seed["posts"]).OrderByDescending(p => (double)p["minutesAgo"]!)) // oldest first: ids grow with time, as beforeId paging expects
		{
			var post = p.Deserialize<Post>(BackendStandIn.Json)!; post.Id = NextId(); post.TimeMs = Ago(p);
			if ((string?)p["tradeSymbol"] is { } ts) post.Ticket = Open.Concat(Hist).First(o => o.Login == post.Author && o.Symbol == ts).Ticket;
			Posts.Add(post);
			foreach (var c in Arr(p["comments"])) { var cm = c.Deserialize<Comment>(BackendStandIn.Json)!; cm.Id = NextId(); cm.PostId = post.Id; cm.TimeMs = post.TimeMs + 600_000; Comments.Add(cm); }
		}
		foreach (var d in Arr(Seed["dms"])) { var dm = d.Deserialize<Dm>(BackendStandIn.Json)!; dm.Id = NextId(); dm.TimeMs = Ago(d); Dms.Add(dm); }
	}

	/// <summary>The account's master profile, created (not yet listed) on first use.</summary>
	public Master EnsureMaster(Acct a)
	{
		if (Masters.TryGetValue(a.Login, out var m)) return m;
		var first = Hist.Where(o => o.Login == a.Login).Min(o => o.OpenTime) ?? DateTime.UtcNow;
		Masters[a.Login] = m = new Master { Login = a.Login, IsMaster = false, Public = false, HistoryDays = Math.Max(1, (int)(DateTime.UtcNow - first).TotalDays) };
		m.Curve.Add(new(DateTime.UtcNow.Date.AddDays(-1), Metrics(a).Equity));
		return m;
	}
	public bool IsMaster(long l) => Masters.TryGetValue(l, out var m) && m.IsMaster;
	public string NameOf(long l) => Masters.TryGetValue(l, out var m) && !string.IsNullOrEmpty(m.Name) ? m.Name! : Accts.TryGetValue(l, out var a) ? a.Name : "Trader " + l;
	public object AuthorDto(long l) { Masters.TryGetValue(l, out var m); return new { login = l, name = NameOf(l), verified = m?.Verified ?? false, logoUrl = m?.LogoUrl }; }
	int FollowersOf(Master m) => m.FollowersBase + Subs.Count(s => s.Master == m.Login);

	// ---------- copy engine ----------
	public object MasterDto(Master m, bool curves)
	{
		var pts = m.Curve.Append(new(DateTime.UtcNow, Metrics(Accts[m.Login]).Equity)).ToList();
		double peak = 0, dd = 0, last = pts[^1].Value;
		foreach (var p in pts) { peak = Math.Max(peak, p.Value); dd = Math.Max(dd, (peak - p.Value) / peak * 100); }
		double Ret(int days) { var s = pts.LastOrDefault(p => p.Key <= DateTime.UtcNow.AddDays(-days), pts[0]).Value; return Math.Round((last - s) / s * 100, 2); }
		return new
		{
			login = m.Login, name = NameOf(m.Login), logoUrl = m.LogoUrl, verified = m.Verified, styleFlags = m.StyleFlags, open = m.Open, bio = m.Bio,
			lifetimeReturn = Ret(100000), maxDrawdownPct = Math.Round(dd, 2), followers = FollowersOf(m), historyDays = m.HistoryDays, feePercent = m.FeePercent, feePeriod = m.FeePeriod,
			equity = curves ? pts.Select(p => new { time = p.Key, equity = p.Value }) : null, returnPct = new Dictionary<string, double> { ["1m"] = Ret(30), ["3m"] = Ret(91), ["6m"] = Ret(182) },
			recentTrades = Hist.Where(o => o.Login == m.Login && o.IsPosition).OrderByDescending(o => o.CloseTime).Take(5)
				.Select(o => new { symbol = o.Symbol, side = o.IsBuy ? "buy" : "sell", lots = o.Lots, profit = o.Profit, timeMs = Ms(o.CloseTime!.Value) })
		};
	}
	public Sub SubDto(Sub s)
	{
		var legs = Open.Where(o => o.Login == s.Follower && o.CopyMaster == s.Master).ToList();
		s.MasterName = NameOf(s.Master); s.OpenCopies = legs.Count; s.LivePnl = R2(legs.Sum(o => o.Profit + o.Swap + o.Commission));
		return s;
	}

	void Record(Sub sub, Ord mo, string action, double lots, Ord? leg, string? why)
	{
		Attempts.Add(new Attempt { Follower = sub.Follower, Master = sub.Master, MasterName = NameOf(sub.Master), MasterTicket = mo.Ticket, Side = mo.IsBuy ? "buy" : "sell", Action = action, Symbol = mo.Symbol, MasterLots = mo.Lots, Lots = R2(lots), TimeMs = NowMs, Ticket = why == null ? leg?.Ticket : null, Copied = why == null, Result = why == null ? "copied" : "refused", Reason = why ?? "ok" });
		if (why != null) Alert(sub.Follower, sub.Master, "refused", why);
	}
	void Alert(long follower, long master, string kind, string why) => CopyAlerts.Add(new CopyAlert { Follower = follower, Master = master, Kind = kind, Reason = why, TimeMs = NowMs });
	public void Halt(Sub s, string why) { s.Halted = true; s.HaltReason = why; Alert(s.Follower, s.Master, "follower_halted", why); }

	void CopyOnOpen(Acct ma, Ord mo)
	{
		if (!IsMaster(ma.Login)) return;
		var s = Syms[mo.Symbol];
		foreach (var sub in Subs.Where(x => x.Master == ma.Login && x.Enabled).ToList())
		{
			var f = Accts[sub.Follower]; Ord? leg = null;
			double lots = sub.Sizing switch { "fixed" => sub.Value, "multiplier" => mo.Lots * sub.Value, _ => mo.Lots * Metrics(f).Equity / Math.Max(1, Metrics(ma).Equity) * sub.Value };
			if (sub.MaxLotPerTrade > 0) lots = Math.Min(lots, sub.MaxLotPerTrade);
			lots = Math.Round(Math.Floor(lots / s.LotStep + 1e-6) * s.LotStep, 2);
			var why = sub.Halted ? "Subscription is halted: " + sub.HaltReason
				: sub.MaxOpenPositions > 0 && Open.Count(o => o.Login == f.Login && o.CopyMaster == ma.Login) >= sub.MaxOpenPositions ? "Max open positions reached"
				: lots < s.MinLot - 1e-9 ? "Size below the minimum lot"
				: Place(f, mo.Symbol, mo.Type, lots, 0, sub.CopySlTp ? mo.StopLoss : 0, sub.CopySlTp ? mo.TakeProfit : 0, $"copy #{mo.Ticket}", out leg, ma.Login, mo.Ticket);
			Record(sub, mo, "open", lots, leg, why);
		}
	}

	void CopyOnClose(Acct ma, Ord mo, double vol, double orig)
	{
		foreach (var leg in Open.Where(o => o.CopyMaster == ma.Login && o.CopyOf == mo.Ticket).ToList())
		{
			double? part = vol >= orig - 1e-9 ? null : Math.Round(leg.Lots * vol / orig, 2); var lots = part ?? leg.Lots;
			var why = part < Syms[leg.Symbol].MinLot ? "Partial close below the minimum lot" : Close(Accts[leg.Login], leg, part, "[copy]");
			if (Subs.FirstOrDefault(x => x.Follower == leg.Login && x.Master == ma.Login) is { } sub) Record(sub, mo, "close", lots, leg, why);
		}
	}

	void CopyOnModify(Acct ma, Ord mo)
	{
		foreach (var leg in Open.Where(o => o.CopyMaster == ma.Login && o.CopyOf == mo.Ticket).ToList())
			if (Subs.FirstOrDefault(x => x.Follower == leg.Login && x.Master == ma.Login) is { CopySlTp: true } sub)
				Record(sub, mo, "modify", leg.Lots, leg, Modify(Accts[leg.Login], leg, 0, mo.StopLoss, mo.TakeProfit));
	}

	void FeeOnLegClose(Ord c) // performance fee accrues on the follower's net copied profit
	{
		if (c.CopyMaster is not { } ml || !Masters.TryGetValue(ml, out var m) || m.FeePercent <= 0) return;
		if (!Fees.TryGetValue((ml, c.Login), out var fee)) Fees[(ml, c.Login)] = fee = new Fee { Master = ml, Follower = c.Login };
		fee.CumProfit = R2(fee.CumProfit + c.Profit + c.Commission + c.Swap);
		fee.AccruedFee = R2(Math.Max(0, fee.CumProfit) * m.FeePercent / 100);
	}

	void CheckHalts()
	{
		foreach (var s in Subs.Where(x => x.Enabled && !x.Halted).ToList())
		{
			var eq = Metrics(Accts[s.Follower]).Equity;
			if (s.EquityFloor is > 0 && eq < s.EquityFloor) Halt(s, $"Equity fell below the floor of {s.EquityFloor}");
			else if (s.MaxDrawdownPercent > 0 && eq < s.StartEquity * (1 - s.MaxDrawdownPercent / 100)) Halt(s, $"Drawdown passed {s.MaxDrawdownPercent}%");
		}
	}

	/// <summary>Followers pay the accrued fees to their masters (or a failed statement is written).</summary>
	public void SettleFees()
	{
		var now = DateTime.UtcNow;
		foreach (var fee in Fees.Values.Where(f => f.AccruedFee > 0))
		{
			Acct f = Accts[fee.Follower], ma = Accts[fee.Master]; var amt = fee.AccruedFee; var ok = f.Balance >= amt;
			FeeStmts.Add(new FeeStmt
			{
				Master = ma.Login, Follower = f.Login, Profit = fee.CumProfit, Fee = amt, MasterReceived = ok ? amt : 0, FollowerCharged = ok ? amt : 0, Time = now.ToString("O"),
				Period = Masters[ma.Login].FeePeriod == "weekly" ? $"{now:yyyy}-W{System.Globalization.ISOWeek.GetWeekOfYear(now):00}" : now.ToString("yyyy-MM"), Result = ok ? "ok" : "failed: insufficient balance"
			});
			if (!ok) { Alert(f.Login, ma.Login, "fee_failed", "insufficient balance"); continue; }
			BalanceOp(f, -amt, $"copy fee to {ma.Login}"); BalanceOp(ma, amt, $"copy fee from {f.Login}"); fee.CumProfit = fee.AccruedFee = 0;
		}
	}

	// ---------- social ----------
	public object PostDto(Post p, long me)
	{
		var o = Open.Concat(Hist).FirstOrDefault(x => x.Ticket == p.Ticket);
		return new
		{
			id = p.Id, kind = "post", author = AuthorDto(p.Author), timeMs = p.TimeMs, text = p.Text, image = p.Image, attachment = p.Attachment,
			mention = p.Mention is { } m ? AuthorDto(m) : null, link = p.Link is { } l ? new { url = l, host = new Uri(l).Host } : null,
			trade = o == null ? null : new { ticket = o.Ticket, symbol = o.Symbol, side = o.IsBuy ? "buy" : "sell", lots = o.Lots, openPrice = o.OpenPrice, closePrice = o.CloseTime == null ? (double?)null : o.ClosePrice, profit = o.Profit, open = o.CloseTime == null },
			liked = p.Likes.Contains(me), likes = p.Likes.Count, comments = Comments.Count(c => c.PostId == p.Id)
		};
	}
	public object CommentDto(Comment c, long me) => new { id = c.Id, postId = c.PostId, author = AuthorDto(c.Author), text = c.Text, timeMs = c.TimeMs, mine = c.Author == me };
	public static object DmDto(Dm d, long me) => new { id = d.Id, from = d.From, to = d.To, text = d.Text, timeMs = d.TimeMs, fromMe = d.From == me, read = d.Read };
	public object CopyProfile(HttpContext c)
	{
		var a = Auth.Me(c); Masters.TryGetValue(a.Login, out var m);
		return new { isMaster = m?.IsMaster ?? false, login = a.Login, name = NameOf(a.Login), bio = m?.Bio, logoUrl = m?.LogoUrl, open = m?.Open ?? true, feePercent = m?.FeePercent ?? 0, feePeriod = m?.FeePeriod ?? "monthly", verified = m?.Verified ?? false, followers = m == null ? 0 : FollowersOf(m),
			@public = m?.Public ?? false, allowedLogins = m?.AllowedLogins ?? Array.Empty<long>(), link = m?.IsMaster == true ? $"{c.Request.Scheme}://{c.Request.Host}/api/copy/masters/{a.Login}" : null };
	}
}

static class Social
{
	public static void Map(WebApplication app, State S)
	{
		var api = app.MapGroup("/api").AddEndpointFilter(Auth.Filter(S));
		long L(HttpContext c) => Auth.Me(c).Login;
		int Lim(int? v, int def, int max) => Math.Clamp(v ?? def, 1, max);
		app.MapGet("/media/{id}", (string id) => S.Media.TryGetValue(id, out var m) ? Results.Bytes(m.Data, m.Ct) : Results.NotFound());

		// ----- copy trading -----
		api.MapGet("/copy/masters", (HttpContext c, string? curves) => Ok(S.Masters.Values.Where(m => m.IsMaster && (m.Public || m.AllowedLogins.Contains(L(c)))).Select(m => S.MasterDto(m, curves is "1" or "true"))));
		api.MapGet("/copy/masters/{login:long}", (long login) => S.IsMaster(login) ? Ok(S.MasterDto(S.Masters[login], true)) : Err(404, "No such master"));
		api.MapGet("/copy/subscriptions", (HttpContext c) => Ok(S.Subs.Where(s => s.Follower == L(c)).Select(S.SubDto)));
		api.MapPost("/copy/subscriptions", async (HttpContext c) =>
		{
			var me = Auth.Me(c); var b = await Body(c); var ml = Long(b, "master") ?? 0;
			var err = !S.IsMaster(ml) ? "No such master" : ml == me.Login ? "You cannot copy yourself" : !S.Masters[ml].Open ? "This master is not taking new followers"
				: S.Subs.Any(s => s.Follower == me.Login && s.Master == ml) ? "You already copy this master" : null;
			var sub = new Sub { Follower = me.Login, Master = ml, StartEquity = S.Metrics(me).Equity };
			if ((err ?? ApplySub(sub, b)) is { } e) return Err(400, e);
			S.Subs.Add(sub); return Ok(S.SubDto(sub), 201);
		});
		api.MapPatch("/copy/subscriptions/{master:long}", async (HttpContext c, long master) =>
		{
			var i = S.Subs.FindIndex(s => s.Follower == L(c) && s.Master == master); if (i < 0) return Err(404, "You do not copy this master");
			var sub = S.Subs[i].Clone();
			if (ApplySub(sub, await Body(c)) is { } e) return Err(400, e);
			return Ok(S.SubDto(S.Subs[i] = sub));
		});
		api.MapPost("/copy/subscriptions/{master:long}/resume", (HttpContext c, long master) =>
		{
			if (S.Subs.FirstOrDefault(s => s.Follower == L(c) && s.Master == master) is not { } sub) return Err(404, "You do not copy this master");
			if (!S.IsMaster(master)) return Err(400, "This master no longer offers copying");
			sub.Halted = false; sub.HaltReason = null; sub.Enabled = true; sub.StartEquity = S.Metrics(Auth.Me(c)).Equity;
			return Ok(S.SubDto(sub));
		});
		api.MapDelete("/copy/subscriptions/{master:long}", (HttpContext c, long master, bool? closePositions) =>
		{
			var me = Auth.Me(c);
			if (S.Subs.RemoveAll(s => s.Follower == me.Login && s.Master == master) == 0) return Err(404, "You do not copy this master");
			if (closePositions == true) foreach (var o in S.Open.Where(o => o.Login == me.Login && o.CopyMaster == master).ToList()) S.Close(me, o, null, "[copy stop]");
			return Results.NoContent();
		});
		api.MapGet("/copy/history", (HttpContext c, int? limit) => Ok(S.Attempts.Where(a => a.Follower == L(c)).OrderByDescending(a => a.TimeMs).Take(Lim(limit, 200, 5000))));
		api.MapGet("/copy/master-history", (HttpContext c) => Ok(S.Attempts.Where(a => a.Master == L(c)).OrderByDescending(a => a.TimeMs).Take(500)));
		api.MapGet("/copy/fees", (HttpContext c) => Ok(S.Fees.Values.Where(f => f.Follower == L(c) || f.Master == L(c))));
		api.MapGet("/copy/fee-statements", (HttpContext c, int? limit) => Ok(S.FeeStmts.Where(f => f.Follower == L(c) || f.Master == L(c)).Reverse().Take(Lim(limit, 1000, 5000))));
		api.MapGet("/copy/alerts", (HttpContext c, long? sinceMs, int? limit) => Ok(S.CopyAlerts.Where(a => a.Follower == L(c) && a.TimeMs > (sinceMs ?? 0)).Reverse().Take(Lim(limit, 50, 500))));
		api.MapGet("/copy/my-followers", (HttpContext c) =>
		{
			var me = L(c); var subs = S.Subs.Where(s => s.Master == me).ToList(); var fees = S.Fees.Values.Where(f => f.Master == me).ToList();
			return Ok(new
			{
				isMaster = S.IsMaster(me), followerCount = subs.Count,
				followers = subs.Select(s => new { login = s.Follower, sizing = s.Sizing, value = s.Value, halted = s.Halted, enabled = s.Enabled, accruedFee = fees.FirstOrDefault(f => f.Follower == s.Follower)?.AccruedFee }),
				feeIncome = new { accruedTotal = R2(fees.Sum(f => f.AccruedFee)), settledLifetime = R2(S.FeeStmts.Where(f => f.Master == me).Sum(f => f.MasterReceived)), settledLifetimeMissing = false }
			});
		});
		api.MapGet("/copy/profile", (HttpContext c) => Ok(S.CopyProfile(c)));
		api.MapPut("/copy/profile", async (HttpContext c) =>
		{   // saving the profile makes the account a master, listed on the board if public or to the logins it names
			var me = Auth.Me(c); var b = await Body(c); var fee = Num(b, "feePercent"); var period = Str(b, "feePeriod"); var name = Str(b, "name")?.Trim(); var bio = Str(b, "bio")?.Trim();
			if (fee is < 0 or > 50 || period is not (null or "weekly" or "monthly") || name?.Length > 40 || bio?.Length > 500) return Err(400, "Fee 0-50 %, period weekly/monthly, name up to 40 and bio up to 500 characters");
			var m = S.EnsureMaster(me); m.IsMaster = true;
			if (name is { Length: > 0 }) m.Name = name; m.Bio = bio ?? m.Bio; m.FeePercent = fee ?? m.FeePercent; m.FeePeriod = period ?? m.FeePeriod; m.Open = Bool(b, "open") ?? m.Open;
			m.Public = Bool(b, "public") ?? m.Public; if (P(b, "logoUrl") != null) m.LogoUrl = Str(b, "logoUrl"); // null removes the logo
			if (P(b, "allowedLogins") is { ValueKind: JsonValueKind.Array } al) m.AllowedLogins = al.EnumerateArray().Select(x => x.GetInt64()).ToArray();
			return Ok(S.CopyProfile(c));
		});
		api.MapPost("/copy/profile/logo", async (HttpContext c) =>
		{
			var (id, err) = await Upload(S, c, "logo"); if (err != null) return Err(400, err);
			return Ok(new { logoUrl = S.EnsureMaster(Auth.Me(c)).LogoUrl = "/media/" + id });
		});
		api.MapPost("/copy/profile/resign", (HttpContext c) =>
		{
			var me = L(c); if (!S.IsMaster(me)) return Err(400, "You are not a master");
			S.Masters[me].IsMaster = false;
			foreach (var s in S.Subs.Where(s => s.Master == me)) S.Halt(s, "The master stopped offering copying");
			return Ok(S.CopyProfile(c));
		});

		// ----- social feed -----
		api.MapGet("/social/feed", (HttpContext c, string? scope, long? master, long? beforeId, int? limit) =>
		{
			var me = L(c);
			Func<Post, bool> f = scope switch
			{
				"following" => p => p.Author == me || S.Follows.Contains((me, p.Author)), "masters" => p => S.IsMaster(p.Author), "mine" => p => p.Author == me,
				"person" or "master" => p => p.Author == (master ?? me), _ => p => master == null || p.Author == master
			};
			return Ok(S.Posts.Where(p => f(p) && p.Id < (beforeId ?? long.MaxValue)).OrderByDescending(p => p.Id).Take(Lim(limit, 8, 50)).Select(p => S.PostDto(p, me)));
		});
		api.MapPost("/social/posts", async (HttpContext c) =>
		{
			var me = L(c); var b = await Body(c); var att = P(b, "attachment") is { ValueKind: JsonValueKind.Object } a ? a : (JsonElement?)null;
			var p = new Post { Id = S.NextId(), Author = me, TimeMs = State.NowMs, Text = (Str(b, "text") ?? "").Trim(), Image = Str(b, "image"), Link = Str(b, "link") is { Length: > 0 } l ? l.Trim() : null, Mention = Long(b, "mention"), Ticket = (int?)Long(b, "ticket"), Attachment = att };
			var err = p.Text!.Length > 2000 ? "Posts are limited to 2000 characters"
				: p.Text == "" && p.Image == null && p.Ticket == null && att == null ? "Write something first"
				: p.Ticket != null && !S.Open.Concat(S.Hist).Any(o => o.Ticket == p.Ticket && o.Login == me && o.Symbol != "") ? "That trade is not on your account"
				: p.Mention != null && !S.Accts.ContainsKey(p.Mention.Value) ? "Unknown trader to mention"
				: p.Link != null && !(Uri.TryCreate(p.Link, UriKind.Absolute, out var u) && u.Scheme is "http" or "https") ? "The link must be an http(s) address"
				: p.Image != null && !S.Media.ContainsKey(p.Image.Split('/')[^1]) ? "Upload the image first" : null;
			if (err != null) return Err(400, err);
			S.Posts.Add(p); return Ok(S.PostDto(p, me), 201);
		});
		Post? FindPost(long id) => S.Posts.FirstOrDefault(p => p.Id == id);
		api.MapDelete("/social/posts/{id:long}", (HttpContext c, long id) =>
		{
			if (FindPost(id) is not { } p) return Err(404, "Post not found");
			if (p.Author != L(c)) return Err(403, "You can only delete your own posts");
			S.Posts.Remove(p); S.Comments.RemoveAll(x => x.PostId == id); return Results.NoContent();
		});
		IResult Like(HttpContext c, long id, bool on)
		{
			if (FindPost(id) is not { } p) return Err(404, "Post not found");
			if (on) p.Likes.Add(L(c)); else p.Likes.Remove(L(c));
			return Ok(new { liked = on, likes = p.Likes.Count });
		}
		api.MapPost("/social/posts/{id:long}/like", (HttpContext c, long id) => Like(c, id, true));
		api.MapDelete("/social/posts/{id:long}/like", (HttpContext c, long id) => Like(c, id, false));
		api.MapGet("/social/posts/{id:long}/comments", (HttpContext c, long id) => FindPost(id) == null ? Err(404, "Post not found") : Ok(S.Comments.Where(x => x.PostId == id).Select(x => S.CommentDto(x, L(c)))));
		api.MapPost("/social/posts/{id:long}/comments", async (HttpContext c, long id) =>
		{
			var me = L(c); var text = (Str(await Body(c), "text") ?? "").Trim();
			if (FindPost(id) == null) return Err(404, "Post not found");
			if (text.Length is 0 or > 1000) return Err(400, "Comments are 1 to 1000 characters");
			if (S.Comments.Count(x => x.Author == me && x.TimeMs > State.NowMs - 60_000) >= 5) return Err(429, "You are commenting too fast; wait a minute");
			var cm = new Comment { Id = S.NextId(), PostId = id, Author = me, Text = text, TimeMs = State.NowMs };
			S.Comments.Add(cm); return Ok(S.CommentDto(cm, me), 201);
		});
		api.MapDelete("/social/comments/{id:long}", (HttpContext c, long id) =>
		{
			if (S.Comments.FirstOrDefault(x => x.Id == id) is not { } cm) return Err(404, "Comment not found");
			if (cm.Author != L(c) && FindPost(cm.PostId)?.Author != L(c)) return Err(403, "You can only delete your own comments");
			S.Comments.Remove(cm); return Results.NoContent();
		});
		api.MapPost("/social/images", async (HttpContext c) => await Upload(S, c, "image") is (var id, null) ? Ok(new { image = "/media/" + id }) : Err(400, "Send one image (up to 2 MB) in the form field 'image'"));
		api.MapGet("/social/profile/{login:long}", (HttpContext c, long login) =>
		{
			var l = login;
			if (!S.Accts.ContainsKey(l)) return Err(404, "No such trader");
			S.Masters.TryGetValue(l, out var m);
			return Ok(new { login = l, name = S.NameOf(l), logoUrl = m?.LogoUrl, verified = m?.Verified ?? false, bio = m?.Bio, isMaster = S.IsMaster(l), postCount = S.Posts.Count(p => p.Author == l), followers = S.Follows.Count(f => f.Item2 == l), followingCount = S.Follows.Count(f => f.Item1 == l), following = S.Follows.Contains((L(c), l)) });
		});
		IResult Follow(HttpContext c, long login, bool on)
		{
			if (!S.Accts.ContainsKey(login) || login == L(c)) return Err(login == L(c) ? 400 : 404, login == L(c) ? "You cannot follow yourself" : "No such trader");
			if (on) S.Follows.Add((L(c), login)); else S.Follows.Remove((L(c), login));
			return Ok(new { following = on, followers = S.Follows.Count(f => f.Item2 == login) });
		}
		api.MapPost("/social/follow/{login:long}", (HttpContext c, long login) => Follow(c, login, true));
		api.MapDelete("/social/follow/{login:long}", (HttpContext c, long login) => Follow(c, login, false));
		api.MapGet("/social/following", (HttpContext c) => Ok(S.Follows.Where(f => f.Item1 == L(c)).Select(f => S.AuthorDto(f.Item2))));

		// ----- direct messages -----
		api.MapGet("/social/dm/threads", (HttpContext c) =>
		{
			var me = L(c);
			return Ok(S.Dms.Where(d => d.From == me || d.To == me).GroupBy(d => d.From == me ? d.To : d.From).OrderByDescending(g => g.Max(d => d.Id))
				.Select(g => new { peer = S.AuthorDto(g.Key), lastMessage = State.DmDto(g.MaxBy(d => d.Id)!, me), unread = g.Count(d => d.To == me && !d.Read) }));
		});
		api.MapGet("/social/dm/with/{login:long}", (HttpContext c, long login, int? limit, long? beforeId) =>
		{
			var me = L(c); if (!S.Accts.ContainsKey(login)) return Err(404, "No such trader");
			return Ok(S.Dms.Where(d => (d.From == me && d.To == login || d.From == login && d.To == me) && d.Id < (beforeId ?? long.MaxValue))
				.OrderByDescending(d => d.Id).Take(Lim(limit, 30, 200)).Select(d => State.DmDto(d, me)));
		});
		api.MapPost("/social/dm/with/{login:long}", async (HttpContext c, long login) =>
		{
			var me = L(c); var text = (Str(await Body(c), "text") ?? "").Trim();
			if (!S.Accts.TryGetValue(login, out var to)) return Err(404, "No such trader");
			if (login == me || text.Length is 0 or > 2000) return Err(400, login == me ? "You cannot message yourself" : "Messages are 1 to 2000 characters");
			if (to.DmPolicy == "followers" && !S.Follows.Contains((me, login)) && !S.Dms.Any(d => d.From == me && d.To == login || d.From == login && d.To == me)) return Err(403, "This trader only accepts messages from followers");
			var d = new Dm { Id = S.NextId(), From = me, To = login, Text = text, TimeMs = State.NowMs };
			S.Dms.Add(d); return Ok(State.DmDto(d, me), 201);
		});
		api.MapPost("/social/dm/with/{login:long}/read", (HttpContext c, long login) =>
		{
			var unread = S.Dms.Where(d => d.From == login && d.To == L(c) && !d.Read).ToList();
			unread.ForEach(d => d.Read = true); return Ok(new { marked = unread.Count });
		});
		api.MapGet("/social/dm/unread", (HttpContext c) => Ok(new { total = S.Dms.Count(d => d.To == L(c) && !d.Read) }));
		api.MapGet("/social/dm/policy", (HttpContext c) => Ok(new { policy = Auth.Me(c).DmPolicy }));
		api.MapPost("/social/dm/policy", async (HttpContext c) =>
			Str(await Body(c), "policy") is { } p && p is "everyone" or "followers" ? Ok(new { policy = Auth.Me(c).DmPolicy = p }) : Err(400, "Policy is 'everyone' or 'followers'"));
	}

	static string? ApplySub(Sub s, JsonElement b)
	{
		var z = Str(b, "sizing")?.ToLowerInvariant() ?? s.Sizing;
		if (z is not ("proportional" or "fixed" or "multiplier")) return "Sizing is proportional, fixed or multiplier";
		if (z != s.Sizing && !Has(b, "value")) s.Value = z == "proportional" ? 1 : 0;
		s.Sizing = z; s.Value = Num(b, "value") ?? s.Value;
		s.MaxLotPerTrade = Num(b, "maxLotPerTrade") ?? s.MaxLotPerTrade; s.MaxOpenPositions = (int)(Num(b, "maxOpenPositions") ?? s.MaxOpenPositions);
		s.MaxDrawdownPercent = Num(b, "maxDrawdownPercent") ?? s.MaxDrawdownPercent; s.CopySlTp = Bool(b, "copySlTp") ?? s.CopySlTp; s.Enabled = Bool(b, "enabled") ?? s.Enabled;
		if (Num(b, "equityFloor") is { } ef) s.EquityFloor = ef > 0 ? ef : null;
		return s.Value <= 0 ? (s.Sizing == "fixed" ? "Enter the lot size to copy" : "Enter a value above zero")
			: s.MaxLotPerTrade < 0 || s.MaxOpenPositions < 0 || s.MaxDrawdownPercent is < 0 or > 100 ? "Limits cannot be negative; max drawdown is 0 to 100 %" : null;
	}

	static async Task<(string? Id, string? Err)> Upload(State S, HttpContext c, string field)
	{
		var f = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync()).Files[field] : null;
		if (f == null || f.Length is 0 or > 2 << 20) return (null, $"Send one image (up to 2 MB) in the form field '{field}'");
		if (!f.ContentType.StartsWith("image/") && f.ContentType != "application/octet-stream") return (null, "Only images are accepted");
		using var ms = new MemoryStream(); await f.CopyToAsync(ms);
		var id = Auth.Random(9); S.Media[id] = (f.ContentType, ms.ToArray());
		return (id, null);
	}
}
