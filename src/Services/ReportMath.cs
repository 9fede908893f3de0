using DorlaZo.Mobile.Models;

namespace DorlaZo.Mobile.Services;

/// <summary>
/// Pure, side-effect-free math for the mobile account report. No IO, no MAUI
/// references, so the whole report pipeline can be unit-tested in isolation.
///
/// Everything here works off a single <see cref="History"/> snapshot, which
/// keeps the hero metrics, the curve and the findings reconciling to one another.
/// </summary>
public static class ReportMath
{
    // ── The snapshot ─────────────────────────────────────────────────────────

    /// <summary>
    /// One closed round-turn (buy/sell). This is what every per-trade stat runs on.
    /// </summary>
    public readonly record struct Deal(
        int Ticket,
        string Symbol,
        bool IsLong,
        double Lots,
        double OpenPrice,
        double ClosePrice,
        DateTime OpenTime,
        DateTime CloseTime,
        double Profit,
        double Swap,
        double Commission)
    {
        // A deal is worth only what survives fees and carry costs.
        public double Net => Profit + Swap + Commission;
    }

    /// <summary>
    /// A cash-flow event that is not a trade result. They are kept out of the
    /// trade list on purpose: a funding top-up or a withdrawal is not a loss,
    /// and counting it as one would wreck every stat computed downstream.
    /// </summary>
    public readonly record struct BalanceOp(DateTime Time, double Amount);

    /// <summary>Closed history, split into realised trades and balance operations.</summary>
    public sealed class History
    {
        public List<Deal> Deals { get; } = new();
        public List<BalanceOp> Ops { get; } = new();
    }

    /// <summary>
    /// Divides the closed history into realised trades and balance operations.
    /// </summary>
    public static History SplitHistory(IEnumerable<Order> orders)
    {
        var h = new History();
        foreach (var o in orders)
        {
            if (string.Equals(o.Type, "Balance", StringComparison.OrdinalIgnoreCase)
             || string.Equals(o.Type, "Credit",  StringComparison.OrdinalIgnoreCase))
            {
                // A balance operation may carry only one of the two times; one with neither is
                // dropped, since it cannot be placed on the curve.
                var at = o.CloseTime ?? o.OpenTime;
                if (at is { } t)
                    h.Ops.Add(new BalanceOp(t, o.Profit));
                continue;
            }

            bool buy  = string.Equals(o.Type, "Buy",  StringComparison.OrdinalIgnoreCase);
            bool sell = string.Equals(o.Type, "Sell", StringComparison.OrdinalIgnoreCase);
            // Any other order type is neither a trade nor a cash flow and is skipped.
            if (!buy && !sell)
                continue;

            if (o.CloseTime is not { } close)
                continue; // still open — not part of the realised result

            // A missing open time falls back to the close, giving a zero holding span rather than
            // a failure.
            DateTime open = o.OpenTime ?? close;
            h.Deals.Add(new Deal(
                o.Ticket,
                string.IsNullOrEmpty(o.Symbol) ? "—" : o.Symbol,
                buy,
                o.Lots,
                o.OpenPrice,
                o.ClosePrice,
                open,
                close,
                o.Profit,
                o.Swap,
                o.Commission));
        }

        int Cmp(DateTime a, DateTime b) => a.CompareTo(b);
        // Every curve, streak and after-outcome comparison relies on deals being in close-time
        // order; sorting here makes that hold for all callers.
        h.Deals.Sort((a, b) => Cmp(a.CloseTime, b.CloseTime));
        h.Ops.Sort((a, b) => Cmp(a.Time, b.Time));
        return h;
    }

    // ── Totals ───────────────────────────────────────────────────────────────

    public sealed class Totals
    {
        public int Trades;
        public int Wins;
        public int Losses;
        public int Breakeven;
        public double GrossProfit;
        public double GrossLoss;   // stored positive
        public double Swaps;
        public double Commissions;
        public double? WinRate;    // percent, null with no decided trades
        public double? AvgWin;
        public double? AvgLoss;

        public double NetProfit      => GrossProfit - GrossLoss;
        public double NetAfterFees   => NetProfit + Swaps + Commissions;
    }

    public static Totals ComputeTotals(List<Deal> deals)
    {
        var t = new Totals { Trades = deals.Count };
        foreach (var d in deals)
        {
            // Win, loss and breakeven are judged on gross Profit, not Net, so fees never turn a
            // winner into a loss here; they are summed separately.
            if (d.Profit > 0)
            {
                t.GrossProfit += d.Profit;
                t.Wins++;
            }
            else if (d.Profit < 0)
            {
                t.GrossLoss += -d.Profit;
                t.Losses++;
            }
            else
            {
                t.Breakeven++;
            }

            t.Swaps       += d.Swap;
            t.Commissions += d.Commission;
        }

        int decided = t.Wins + t.Losses;
        // Breakeven deals are left out of the win rate. Example: 6 wins, 4 losses, 2 flat gives 60
        // percent.
        t.WinRate = decided > 0 ? (double)t.Wins / decided * 100 : null;
        t.AvgWin  = t.Wins   > 0 ? t.GrossProfit / t.Wins        : null;
        t.AvgLoss = t.Losses > 0 ? t.GrossLoss   / t.Losses      : null;
        return t;
    }

    /// <summary>
    /// <c>trades &gt; 0 &amp;&amp; grossLoss &gt; 0 ? GrossProfit / GrossLoss : null</c>.
    /// A run of wins-only has no ratio at all.
    /// </summary>
    public static double? ProfitFactor(Totals t) =>
        t.Trades > 0 && t.GrossLoss > 0 ? t.GrossProfit / t.GrossLoss : null;

    /// <summary>Average holding span of the closed deals, in milliseconds.</summary>
    public static double? AvgHoldMs(List<Deal> deals)
    {
        if (deals.Count == 0) return null;
        double sum = 0;
        foreach (var d in deals)
            sum += Math.Max(0, (d.CloseTime - d.OpenTime).TotalMilliseconds);
        // All spans zero yields null rather than an average hold of zero.
        return sum > 0 ? sum / deals.Count : null;
    }

    /// <summary>
    /// Winners are large, losers small — common in trend-following, routinely
    /// misread as a weak system. <c>avgLoss &gt; 0 ? avgWin / avgLoss : null</c>.
    /// </summary>
    public static double? PayoffRatio(Totals t) =>
        t.AvgWin is { } w && t.AvgLoss is { } l && l > 0 ? w / l : null;

    /// <summary>
    /// Expected result per unit of risk. The denominator always uses the
    /// average loss — the report does not know the size of any individual
    /// stop, so there is nothing better to use.
    /// </summary>
    public static double? ExpectancyR(Totals t)
    {
        // Needs both a positive average loss and a win rate; a missing average win is treated as
        // zero.
        if (t.AvgLoss is not (> 0) || t.WinRate is not { } wr)
            return null;
        double p = wr / 100, l = t.AvgLoss.Value, aw = t.AvgWin ?? 0;
        // Example: 40 percent wins, average win 300, average loss 100 gives (120 - 60) / 100 = 0.6
        // R per trade.
        return (p * aw - (1 - p) * l) / l;
    }

    /// <summary>
    /// The fraction of the account the edge suggests risking. Negative means
    /// no edge. Always read together with <see cref="ExpectancyR"/>.
    /// </summary>
    public static double? KellyFraction(Totals t) =>
        PayoffRatio(t) is { } b && t.WinRate is { } wr ? wr / 100 - (1 - wr / 100) / b : null;

    // ── Balance curve ────────────────────────────────────────────────────────

    /// <summary>Money on hand before the first balance operation.</summary>
    public static double OpeningBalance(History h, double? accountBalance)
    {
        if (accountBalance is not { } b) return 0;
        double net = h.Deals.Sum(d => d.Net) + h.Ops.Sum(o => o.Amount);
        // Walks the current balance back by every realised deal net and every balance operation,
        // leaving what was held before any of them. With no known balance the curve starts at
        // zero.
        return b - net;
    }

    public sealed class Curve
    {
        public List<CurvePoint> Points { get; } = new();
        public double Start;
        public double End;
        /// <summary>False when the history has no balance operations — the curve
        /// then starts where the trades do, not at a real deposit.</summary>
        public bool Funded;
    }

    public readonly record struct CurvePoint(DateTime Time, double Balance);

    public static Curve BalanceCurve(History h, double start)
    {
        var events = h.Deals
            .Select(d => (Time: d.CloseTime, Amount: d.Net))
            .Concat(h.Ops.Select(o => (o.Time, o.Amount)))
            .OrderBy(e => e.Time)
            .ToList();

        var c = new Curve { Start = start, Funded = h.Ops.Count > 0 };
        double bal = start;
        if (events.Count > 0)
            c.Points.Add(new CurvePoint(events[0].Time.AddSeconds(-1), bal));

        foreach (var (time, amount) in events)
        {
            bal += amount;
            c.Points.Add(new CurvePoint(time, bal));
        }

        c.End = bal;
        // The running balance on entry is recorded before the event's own delta is applied, so
        // each deal is paired with the balance it was taken against, not the balance after it.
        return c;
    }

    /// <summary>
    /// Equity measured from closed trades alone — for the "without deposits" view.
    /// </summary>
    public static Curve TradesCurve(List<Deal> deals, double start)
    {
        var c = new Curve { Start = start, Funded = false };
        double bal = start;
        if (deals.Count > 0)
            c.Points.Add(new CurvePoint(deals[0].CloseTime.AddSeconds(-1), bal));

        foreach (var d in deals)
        {
            bal += d.Net;
            c.Points.Add(new CurvePoint(d.CloseTime, bal));
        }

        c.End = bal;
        return c;
    }

    public sealed class Drawdown
    {
        public List<DrawdownPoint> Series { get; } = new();
        public double Money;
        public double Percent;
    }

    public readonly record struct DrawdownPoint(DateTime Time, double Percent);

    /// <summary>
    /// Drawdown below the running high-water mark. The depth is negative so a
    /// chart can plot it below zero; the worst depth is reported separately.
    /// </summary>
    public static Drawdown ComputeDrawdown(Curve curve)
    {
        double peak = double.NegativeInfinity;
        double worstMoney = 0, worstPct = 0;
        var d = new Drawdown();

        foreach (var p in curve.Points)
        {
            // The first point always sets the peak because it starts at negative infinity, so the
            // first drawdown is zero.
            if (p.Balance > peak) peak = p.Balance;
            double moneyDd = peak - p.Balance;
            // Below a cent of peak the percentage is meaningless and would explode, so it is
            // reported as zero; the money drawdown is still tracked. Example: peak 2000, balance
            // 1500 gives 500 money and 25 percent.
            double pctDd = peak >= 0.01 ? moneyDd / peak * 100 : 0;

            // Stored negated so a chart draws it below zero; worst depths below stay positive.
            d.Series.Add(new DrawdownPoint(p.Time, -pctDd));
            if (moneyDd > worstMoney) worstMoney = moneyDd;
            if (pctDd > worstPct) worstPct = pctDd;
        }

        d.Money = worstMoney;
        d.Percent = worstPct;
        return d;
    }

    /// <summary>
    /// Net result over the worst loss. Above 1 the system earns back its worst
    /// drawdown; below it, a single run damages more than the whole history
    /// put together.
    /// </summary>
    public static double? RecoveryFactor(double netAfterFees, double maxDrawdownMoney) =>
        maxDrawdownMoney > 0 ? netAfterFees / maxDrawdownMoney : null;

    // ── Risk-adjusted ────────────────────────────────────────────────────────

    private static List<(Deal deal, double start)> RunningBalances(History h, double start)
    {
        var evs = h.Deals.Select(d => (time: d.CloseTime, delta: d.Net, d: (Deal?)d))
            .Concat(h.Ops.Select(o => (time: o.Time, delta: o.Amount, d: (Deal?)null)))
            .OrderBy(e => e.time)
            .ToList();

        var outp = new List<(Deal, double)>();
        double bal = start;
        // Deposits and withdrawals move the balance between deals but add no row; only deals
        // produce output, one per deal, in time order.
        foreach (var e in evs)
        {
            if (e.d is { } deal) outp.Add((deal, bal));
            bal += e.delta;
        }
        return outp;
    }

    /// <summary>
    /// Per-trade Sharpe over the closed deals: each result measured against
    /// the account balance just before it. Deal-based, so it ignores open
    /// exposure — gated on a deal count, not the full history.
    /// </summary>
    public static double? Sharpe(History h, double start)
    {
        // At least two deals are needed for a sample standard deviation with n - 1.
        if (h.Deals.Count < 2) return null;
        var rs = new List<double>();
        foreach (var (deal, before) in RunningBalances(h, start))
            if (before > 0) rs.Add(deal.Net / before);

        if (rs.Count < 2) return null;
        double mean = rs.Average();
        double sd = Math.Sqrt(rs.Sum(r => (r - mean) * (r - mean)) / (rs.Count - 1));
        // A zero spread, as with identical returns, has no ratio.
        return sd > 0 ? mean / sd : null;
    }

    public sealed class Underwater
    {
        public double? Share;
    }

    /// <summary>
    /// Share of wall-clock time spent below a prior high-water mark, measured
    /// in time rather than by counting points.
    /// </summary>
    public static Underwater ComputeUnderwater(Drawdown dd)
    {
        var sr = dd.Series;
        if (sr.Count < 2)
            return new Underwater();

        double total = (sr[^1].Time - sr[0].Time).TotalMilliseconds;
        double under = 0;
        DateTime? start = null;

        foreach (var p in sr)
        {
            // A point counts as underwater only while strictly below its peak; a new high or an
            // equal balance ends the stretch.
            bool uw = p.Percent < 0;
            if (uw && start is null)
                start = p.Time;
            if (!uw && start is { } s)
            {
                // Time from the first underwater point to the point that recovered is added as one
                // span. Example: under at 10:00, recovered at 14:00 adds four hours.
                under += (p.Time - s).TotalMilliseconds;
                start = null;
            }
        }

        // A stretch still open at the last point is closed at the final time, so a history ending
        // in drawdown counts its tail.
        if (start is { } open)
            under += (sr[^1].Time - open).TotalMilliseconds;

        // With every point at the same time the span is zero and no share is given.
        return new Underwater { Share = total > 0 ? under / total * 100 : null };
    }

    // ── Breakdowns ───────────────────────────────────────────────────────────

    public sealed class SymbolStat
    {
        public string Symbol = "";
        public int Count;
        public double Net;
        public double GrossProfit;
        public double GrossLoss;
        public double Fees;           // carry + commission
        public double? ProfitFactor;
    }

    public static List<SymbolStat> BySymbol(List<Deal> deals)
    {
        var m = new Dictionary<string, SymbolStat>();
        foreach (var d in deals)
        {
            if (!m.TryGetValue(d.Symbol, out var s))
                m[d.Symbol] = s = new SymbolStat { Symbol = d.Symbol };
            s.Count++;
            s.Net += d.Net;
            // Swap and commission are usually negative, so fees are negated to read as a positive
            // cost.
            s.Fees += -(d.Swap + d.Commission);

            if (d.Profit > 0) s.GrossProfit += d.Profit;
            else if (d.Profit < 0) s.GrossLoss += -d.Profit;
        }

        foreach (var s in m.Values)
            s.ProfitFactor = s.GrossLoss > 0 ? s.GrossProfit / s.GrossLoss : null;

        // Most-traded symbols come first, not the most profitable.
        return m.Values.OrderByDescending(s => s.Count).ToList();
    }

    public sealed class SideStat
    {
        public bool IsLong;
        public int Count;
        public double Net;
        public double? WinRate;
    }

    public static (SideStat Long, SideStat Short) BySide(List<Deal> deals)
    {
        SideStat Make(bool isLong)
        {
            var sub = deals.Where(d => d.IsLong == isLong).ToList();
            int w = sub.Count(d => d.Profit > 0);
            int decided = w + sub.Count(d => d.Profit < 0);
            return new SideStat
            {
                IsLong = isLong,
                Count = sub.Count,
                Net = sub.Sum(d => d.Net),
                WinRate = decided > 0 ? (double)w / decided * 100 : null,
            };
        }

        return (Make(true), Make(false));
    }

    /// <summary>
    /// <c>dealsCount / max(spanMs, 1 week) * week</c>. Clamping to one week
    /// keeps a short history from reading as an absurd rate; it never
    /// extrapolates below a week of evidence.
    /// </summary>
    public static double? TradesPerWeek(List<Deal> deals)
    {
        if (deals.Count == 0) return null;
        const double week = 7d * 24 * 60 * 60 * 1000;
        // Span is first to last close, which assumes deals are in close-time order. Example: 30
        // deals over three days counts as one week, giving 30.
        double spanMs = (deals[^1].CloseTime - deals[0].CloseTime).TotalMilliseconds;
        double weeks = Math.Max(spanMs / week, 1);
        return deals.Count / weeks;
    }

    public readonly record struct MonthBucket(
        string Key, int Year, int Month, double Net, int Count);

    public static List<MonthBucket> MonthlyBuckets(List<Deal> deals)
    {
        var m = new Dictionary<string, (int y, int mo, double net, int n)>();
        foreach (var d in deals)
        {
            var t = d.CloseTime;
            // The zero-padded month makes the ordinal sort of keys match calendar order, e.g.
            // 2023-09 before 2023-10.
            var key = $"{t.Year}-{t.Month:D2}";
            var v = m.TryGetValue(key, out var cur) ? cur : (y: t.Year, mo: t.Month, net: 0.0, n: 0);
            v.net += d.Net;
            v.n++;
            m[key] = v;
        }

        return m.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new MonthBucket(kv.Key, kv.Value.y, kv.Value.mo,
                                              kv.Value.net, kv.Value.n))
                .ToList();
    }

    public readonly record struct ClockBucket(int Slot, double Net, int Count);

    /// <summary>0 = Mon .. 6 = Sun, by close time.</summary>
    public static List<ClockBucket> ByWeekdayClosed(List<Deal> deals)
    {
        var net = new double[7];
        var cnt = new int[7];
        foreach (var d in deals)
        {
            // Shifts Sunday = 0 to Monday = 0. Example: Sunday 0 becomes 6, Monday 1 becomes 0.
            int w = ((int)d.CloseTime.DayOfWeek + 6) % 7;   // DayOfWeek is Sun-first
            net[w] += d.Net;
            cnt[w]++;
        }

        var outp = new List<ClockBucket>();
        for (int w = 0; w < 7; w++)
            if (cnt[w] > 0) outp.Add(new ClockBucket(w, net[w], cnt[w]));
        return outp;
    }

    /// <summary>24 one-hour slots, 0..23, by hour of the close.</summary>
    public static List<ClockBucket> ByHourClosed(List<Deal> deals)
    {
        var net = new double[24];
        var cnt = new int[24];
        foreach (var d in deals)
        {
            int h = d.CloseTime.Hour;
            net[h] += d.Net;
            cnt[h]++;
        }

        var outp = new List<ClockBucket>();
        for (int h = 0; h < 24; h++)
            if (cnt[h] > 0) outp.Add(new ClockBucket(h, net[h], cnt[h]));
        return outp;
    }

    // ── Concentration ────────────────────────────────────────────────────────

    public sealed class Concentration
    {
        public double? Top1;
        public double? WithoutBest;
    }

    public static Concentration ComputeConcentration(List<Deal> deals)
    {
        var profits = deals.Where(d => d.Profit > 0)
            .Select(d => d.Profit).OrderByDescending(x => x).ToList();
        double total = profits.Sum();
        // With no winning deal there is no share to give and both values stay null.
        if (profits.Count == 0 || total <= 0)
            return new Concentration();

        double net = deals.Sum(d => d.Net);
        // The best deal is chosen by gross Profit; what is removed from the net is that deal's
        // Net.
        var best = deals.Aggregate((a, b) => b.Profit > a.Profit ? b : a);

        return new Concentration
        {
            Top1 = profits[0] / total * 100,
            WithoutBest = net - best.Net,
        };
    }

    // ── Disposition effect ───────────────────────────────────────────────────

    private static double? Median(List<double> xs)
    {
        if (xs.Count == 0) return null;
        var s = xs.OrderBy(x => x).ToList();
        int mid = s.Count / 2;
        // An even count averages the two middle values. Example: 1, 3, 5, 7 gives 4.
        return s.Count % 2 == 1 ? s[mid] : (s[mid - 1] + s[mid]) / 2;
    }

    public sealed class Disposition
    {
        public double? WinMs;
        public double? LossMs;
        public double? Ratio;
    }

    private static double HoldMs(Deal d)
        => (d.CloseTime - d.OpenTime).TotalMilliseconds;

    public static Disposition ComputeDisposition(List<Deal> deals)
    {
        // Zero and negative holding spans are excluded so same-time deals do not pull the medians
        // down.
        var held = deals.Where(d => HoldMs(d) > 0).ToList();
        var winMs = held.Where(d => d.Profit > 0).Select(HoldMs).ToList();
        var lossMs = held.Where(d => d.Profit < 0).Select(HoldMs).ToList();
        // Fewer than three holds on a side gives no median, so no ratio is drawn from too few
        // trades.
        double? w = winMs.Count >= 3 ? Median(winMs) : null;
        double? l = lossMs.Count >= 3 ? Median(lossMs) : null;
        // Loss hold over win hold: 2 means losers are held twice as long as winners.
        return new Disposition { WinMs = w, LossMs = l, Ratio = w > 0 && l is double lv ? lv / w : null };
    }

    public sealed class SizingAfterOutcome
    {
        public double? AfterWin;
        public double? AfterLoss;
        public double? Ratio;
    }

    public static SizingAfterOutcome ComputeSizingAfterOutcome(List<Deal> deals)
    {
        double? Mean(List<double> xs) => xs.Count >= 3 ? xs.Average() : null;
        var afterWin = new List<double>();
        var afterLoss = new List<double>();
        for (int i = 1; i < deals.Count; i++)
        {
            var prev = deals[i - 1];
            var cur = deals[i];
            // Deals without a positive lot size are skipped; a breakeven previous deal counts
            // toward neither list.
            if (cur.Lots <= 0) continue;
            if (prev.Profit > 0) afterWin.Add(cur.Lots);
            else if (prev.Profit < 0) afterLoss.Add(cur.Lots);
        }
        var aw = Mean(afterWin);
        var al = Mean(afterLoss);
        // Loss-side mean over win-side mean. Example: 1.5 lots after losses and 1.0 after wins
        // gives 1.5.
        return new SizingAfterOutcome { AfterWin = aw, AfterLoss = al, Ratio = aw > 0 && al is double a ? a / aw : null };
    }

    /// <summary>
    /// Edges in milliseconds: 0, one minute, 15 minutes, one hour, four hours, one day, one week.
    /// The last bucket is open-ended.
    /// </summary>
    private static readonly double[] HoldEdges =
    {
        0, 60_000, 15 * 60_000, 60 * 60_000, 4 * 60 * 60_000, 24 * 60 * 60_000, 7 * 24 * 60 * 60_000,
    };

    public sealed class HoldBucket
    {
        public double From;
        public double? To;
        public int Count;
        public double Net;
    }

    public static List<HoldBucket> ComputeHoldBuckets(List<Deal> deals)
    {
        var sub = deals.Where(d => HoldMs(d) > 0).ToList();
        if (sub.Count == 0) return new List<HoldBucket>();
        var bs = HoldEdges.Select((from, i) => new HoldBucket
        {
            From = from,
            To = i < HoldEdges.Length - 1 ? HoldEdges[i + 1] : null,
        }).ToList();
        foreach (var d in sub)
        {
            double h = HoldMs(d);
            int idx = 0;
            // Takes the highest edge not above the hold, so a hold equal to an edge falls in the
            // bucket starting there.
            for (int i = 0; i < HoldEdges.Length; i++)
                if (h >= HoldEdges[i]) idx = i;
            bs[idx].Count++;
            bs[idx].Net += d.Net;
        }
        return bs;
    }

    public sealed class Streak
    {
        public int Count;
        public double Amount;
    }

    private static Streak ComputeStreak(List<Deal> deals, bool wantWin)
    {
        var worst = new Streak();
        var cur = new Streak();
        foreach (var d in deals)
        {
            if (wantWin ? d.Profit > 0 : d.Profit < 0)
            {
                // Streak length is set by gross Profit but its amount sums Net, fees included.
                cur = new Streak { Count = cur.Count + 1, Amount = cur.Amount + d.Net };
                // Only a strictly longer run replaces the kept one, so among equal lengths the
                // earliest wins.
                if (cur.Count > worst.Count)
                    worst = new Streak { Count = cur.Count, Amount = cur.Amount };
            }
            else
            {
                cur = new Streak();
            }
        }
        return worst;
    }

    public sealed class RiskStats
    {
        public Deal? LargestLoss;
        public Deal? LargestWin;
        public Streak WorstStreak = new();
        public Streak BestStreak = new();
        public double? Expectancy;
    }

    public static RiskStats ComputeRiskStats(List<Deal> deals)
    {
        var losses = deals.Where(d => d.Profit < 0).ToList();
        var wins = deals.Where(d => d.Profit > 0).ToList();

        return new RiskStats
        {
            WorstStreak = ComputeStreak(deals, false),
            BestStreak = ComputeStreak(deals, true),
            LargestLoss = losses.Count > 0 ? losses.Aggregate((a, b) => b.Profit < a.Profit ? b : a) : null,
            LargestWin = wins.Count > 0 ? wins.Aggregate((a, b) => b.Profit > a.Profit ? b : a) : null,
            Expectancy = deals.Count > 0 ? deals.Average(d => d.Net) : null,
        };
    }

    public enum AssetClass { Currency, Commodity, Crypto, Index, Stock }

    // FX market-maker suffixes ("EURUSD.m", "EURUSD_", "XAUUSD-pro") carry no
    // class information and would defeat the currency-pair match.
    private static string BareSymbol(string symbol) =>
        (symbol ?? "").Split('.', '_', '-')[0].ToUpperInvariant();

    // Listed currencies (ISO 4217) — the only 3-letter tokens we treat as legal
    // halves of an FX pair.
    private static readonly HashSet<string> Ccy = new(new[]{
        "USD","EUR","GBP","JPY","CHF","AUD","NZD","CAD","SEK","NOK","DKK","PLN",
        "CZK","HUF","TRY","ZAR","MXN","SGD","HKD","CNH","RUB","ILS","THB",
    });
    private static readonly HashSet<string> Metals = new(new[] { "XAU", "XAG", "XPT", "XPD" });
    private static readonly string[] Energy =
        { "OIL", "BRENT", "BRT", "WTI", "USOIL", "UKOIL", "NGAS", "NG", "XNG", "XTI", "XBR" };
    private static readonly string[] Crypto = new[]{
        "BTC","ETH","XRP","LTC","BCH","ADA","SOL","DOT","DOGE","AVAX","LINK",
        "MATIC","TRX","BNB","XLM","ETC","UNI","SHIB","TON","ATOM",
    };
    // Caller order matters: crypto and commodities must be decided first.
    private static readonly string[] Index =
        { "US30", "US500", "USTEC", "NAS100", "SPX", "DJI", "GER", "DAX", "UK100",
          "FRA40", "JP225", "NIK", "AUS200", "HK50", "EU50", "STOXX", "VIX" };

    // Crypto, metals, energy and indices by prefix; six letters whose halves are
    // both listed currencies make a currency pair; anything else is a stock.
    public static AssetClass Classify(string symbol)
    {
        string bare = BareSymbol(symbol);

        // Crypto is tested first because some tickers would also pass the currency-pair check.
        if (Array.Exists(Crypto, c => bare.StartsWith(c, StringComparison.Ordinal)))
            return AssetClass.Crypto;

        // Metals are matched on the first three letters, so XAUUSD and XAGEUR both count as
        // commodities.
        if (bare.Length >= 3 && Metals.Contains(bare[..3]))
            return AssetClass.Commodity;

        if (Array.Exists(Energy, c => bare.StartsWith(c, StringComparison.Ordinal)))
            return AssetClass.Commodity;

        if (Array.Exists(Index, c => bare.StartsWith(c, StringComparison.Ordinal)))
            return AssetClass.Index;

        // Only exactly six letters with both halves listed count as a pair; other lengths fall
        // through to stock.
        if (bare.Length == 6 && Ccy.Contains(bare[..3]) && Ccy.Contains(bare[3..]))
            return AssetClass.Currency;

        return AssetClass.Stock;
    }

    public sealed class ClassStat
    {
        public AssetClass Class;
        public int Count;
        public double Net;
        public double Share;
    }

    public static List<ClassStat> ByAssetClass(List<Deal> deals)
    {
        var m = new Dictionary<AssetClass, ClassStat>();
        foreach (var d in deals)
        {
            var c = Classify(d.Symbol);
            if (!m.TryGetValue(c, out var s))
                m[c] = s = new ClassStat { Class = c };
            s.Count++;
            s.Net += d.Net;
        }
        foreach (var s in m.Values)
            s.Share = deals.Count > 0 ? (double)s.Count / deals.Count * 100 : 0;
        return m.Values.OrderByDescending(s => s.Count).ToList();
    }

    // Loss depth as a percent of the balance just before the trade; losses only.
    private static readonly double[] RiskEdges = { 0, 0.5, 1, 2, 5, 10 };

    public readonly record struct RiskBucket(double From, double? To, int Count, double Share);

    public static List<RiskBucket> ComputeRiskBuckets(History h, double start)
    {
        var rows = RiskEdges.Select((from, i) => (from,
            to: i < RiskEdges.Length - 1 ? (double?)RiskEdges[i + 1] : null,
            count: 0)).ToList();
        int counted = 0;
        foreach (var (deal, before) in RunningBalances(h, start))
        {
            // Only losing deals taken on a positive balance are placed; the share is of those, not
            // of all deals.
            if (deal.Profit >= 0 || before <= 0) continue;
            // Example: a loss of 150 on a 10000 balance is 1.5 percent and lands in the 1 to 2
            // bucket.
            double depth = -deal.Profit / before * 100;
            int idx = 0;
            for (int i = 0; i < RiskEdges.Length; i++)
                if (depth >= RiskEdges[i]) idx = i;
            rows[idx] = (rows[idx].from, rows[idx].to, rows[idx].count + 1);
            counted++;
        }
        return rows.Select(b => new RiskBucket(
            b.from,
            b.to,
            b.count,
            counted > 0 ? (double)b.count / counted * 100 : 0)).ToList();
    }

    public enum FindingTone { Good, Bad, Neutral }
    public sealed class Finding
    {
        public string Key = "";
        public FindingTone Tone;
        public Dictionary<string, object> Params = new();
    }

    // Rounding a percentage to two decimals reads as false precision; one
    // decimal place says what the number is good to.
    private static double Round1(double v) => Math.Round(v, 1);

    // ── Information ──────────────────────────────────────────────────────────

    // Needs at least eight closed deals before anything is said.
    public static List<Finding> ComputeFindings(History h, Totals t, double start)
    {
        var outp = new List<Finding>();
        var deals = h.Deals;
        // Fewer than eight closed deals produce no findings at all.
        if (deals.Count < 8) return outp;

        void Add(string key, FindingTone tone, Dictionary<string, object>? p = null)
            => outp.Add(new Finding { Key = key, Tone = tone, Params = p ?? new() });

        double? pay = PayoffRatio(t);
        // Payoff findings need at least 15 trades and a defined payoff and win rate.
        if (pay is { } payoff && t.WinRate is { } win && t.Trades >= 15)
        {
            if (win < 45 && payoff >= 1.6 && t.NetProfit > 0)
                Add("lowWinBigPayoff", FindingTone.Good,
                    new() { ["winRate"] = Math.Round(win), ["payoff"] = Round1(payoff) });
            else if (win > 60 && payoff < 0.7 && t.NetProfit < 0)
                Add("highWinSmallPayoff", FindingTone.Bad,
                    new() { ["winRate"] = Math.Round(win), ["payoff"] = Round1(payoff) });
        }

        if (ComputeConcentration(deals).Top1 is { } conc && conc >= 40 && t.Trades >= 15)
            Add("concentrated", FindingTone.Neutral, new() { ["share"] = Math.Round(conc) });

        if (ComputeDisposition(deals).Ratio is { } ratio)
        {
            if (ratio >= 1.5) Add("holdsLosers", FindingTone.Bad, new() { ["ratio"] = Round1(ratio) });
            else if (ratio <= 0.7) Add("cutsLosses", FindingTone.Good, new() { ["ratio"] = Round1(1 / ratio) });
        }

        if (ComputeSizingAfterOutcome(deals).Ratio is { } sizing && sizing >= 1.25)
            Add("sizeUpAfterLoss", FindingTone.Bad, new() { ["pct"] = Math.Round((sizing - 1) * 100) });

        var (longSide, shortSide) = BySide(deals);
        if (longSide.Count >= 6 && shortSide.Count >= 6)
        {
            if (longSide.Net > 0 && shortSide.Net < 0 && Math.Abs(shortSide.Net) > longSide.Net * 0.3)
                Add("oneSidedEdge", FindingTone.Neutral, new() { ["good"] = "long", ["bad"] = "short" });
            else if (shortSide.Net > 0 && longSide.Net < 0 && Math.Abs(longSide.Net) > shortSide.Net * 0.3)
                Add("oneSidedEdge", FindingTone.Neutral, new() { ["good"] = "short", ["bad"] = "long" });
        }

        var worstSymbol = BySymbol(deals)
            .Where(s => s.Count >= 5)
            .OrderBy(s => s.Net)
            .FirstOrDefault();
        // The drag threshold is a quarter of the absolute net after fees, with a floor of 1 so a
        // near-zero net does not make every loss qualify.
        if (worstSymbol is { Net: < 0 } ws && Math.Abs(ws.Net) >= Math.Max(1, Math.Abs(t.NetAfterFees)) * 0.25)
            Add("symbolDrag", FindingTone.Bad, new() { ["symbol"] = ws.Symbol, ["count"] = ws.Count });

        double fees = -(t.Swaps + t.Commissions);
        // Fees are compared to gross profit. Example: 300 in fees on 1000 gross profit is 30
        // percent and triggers.
        if (fees > 0 && t.GrossProfit > 0 && fees / t.GrossProfit >= 0.25)
            Add("feesHeavy", FindingTone.Bad, new() { ["share"] = Math.Round(fees / t.GrossProfit * 100) });

        var holdBuckets = ComputeHoldBuckets(deals).Where(b => b.Count >= 5).ToList();
        if (holdBuckets.Count >= 2)
        {
            var worstBand = holdBuckets.OrderBy(b => b.Net).First();
            if (worstBand.Net < 0 && Math.Abs(worstBand.Net) >= Math.Max(1, Math.Abs(t.NetAfterFees)) * 0.25)
                Add("holdBandDrag", FindingTone.Bad, new()
                {
                    ["from"] = worstBand.From,
                    ["to"] = worstBand.To ?? 0,
                    ["count"] = worstBand.Count,
                });
        }

        // Uses the trades-only curve so deposits and withdrawals do not hide or create time
        // underwater.
        if (ComputeUnderwater(ComputeDrawdown(TradesCurve(deals, start))).Share is { } unw && unw >= 70 && deals.Count >= 20)
            Add("underwaterLong", FindingTone.Bad, new() { ["share"] = Math.Round(unw) });

        return outp;
    }
}
