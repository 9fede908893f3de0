/*
 * Checks ReportMath, the sparkline renderer and text lookup on hand-built data, with no screen or
 * backend. Deal builds a closed one-lot EURUSD order on a given January day, so each test states
 * its profits, swaps and commissions directly.
 */
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Tests;

/// <summary>The rules the analysis, feed and text jobs rest on, in parts that run without a screen.</summary>
public class RulesTests
{
    private static Order Deal(int ticket, string type, double profit, int day, double swap = 0, double commission = 0) => new()
    {
        Ticket = ticket, Type = type, Symbol = "EURUSD", Lots = 1, Profit = profit, Swap = swap, Commission = commission,
        OpenTime = new DateTime(2026, 1, day, 9, 0, 0, DateTimeKind.Utc), CloseTime = new DateTime(2026, 1, day, 17, 0, 0, DateTimeKind.Utc),
    };

    [Fact]
    public void History_split_keeps_balance_operations_and_open_positions_out_of_the_trades()
    {
        // Balance becomes an operation. The pending Buy Limit and the order without a close time
        // are dropped. The deals come back as 2 then 3, although 3 was listed first.
        var h = ReportMath.SplitHistory(new[]
        {
            Deal(3, "Sell", -50, 3),
            Deal(1, "Balance", 1000, 1),
            Deal(2, "Buy", 120, 2),
            new Order { Ticket = 4, Type = "Buy", Profit = 9, OpenTime = DateTime.UtcNow },
            Deal(5, "Buy Limit", 0, 4),
        });

        Assert.Equal(new[] { 2, 3 }, h.Deals.Select(d => d.Ticket));
        Assert.Equal(1000, Assert.Single(h.Ops).Amount);
    }

    [Fact]
    public void Totals_judge_wins_on_gross_profit_and_leave_breakeven_out_of_the_win_rate()
    {
        // Deal 1 wins on its 100 gross profit, though its commission makes it net negative. The 0
        // deal is breakeven, so the win rate is 2 of 3. Net is 100−40+60 = 120, or −30 after fees,
        // and the profit factor is 160/40 = 4.
        var h = ReportMath.SplitHistory(new[]
        {
            Deal(1, "Buy", 100, 1, commission: -150), Deal(2, "Sell", -40, 2), Deal(3, "Buy", 0, 3), Deal(4, "Buy", 60, 4),
        });
        var t = ReportMath.ComputeTotals(h.Deals);

        Assert.Equal((3, 1, 1), (t.Wins + t.Losses, t.Losses, t.Breakeven));
        Assert.Equal(200.0 / 3, t.WinRate!.Value, 6);
        Assert.Equal(120, t.NetProfit);
        Assert.Equal(-30, t.NetAfterFees);
        Assert.Equal(4.0, ReportMath.ProfitFactor(t));
    }

    [Fact]
    public void Drawdown_is_measured_from_the_running_peak()
    {
        // The balance runs 1000, 2000, 1500, 1700. The fall from the 2000 peak is 500, which is 25
        // %.
        var h = ReportMath.SplitHistory(new[] { Deal(1, "Buy", 1000, 1), Deal(2, "Sell", -500, 2), Deal(3, "Buy", 200, 3) });
        var dd = ReportMath.ComputeDrawdown(ReportMath.BalanceCurve(h, 1000));

        Assert.Equal(500, dd.Money);
        Assert.Equal(25, dd.Percent, 6);
    }

    [Fact]
    public void Sparkline_snapshot_is_a_png_for_two_closes_and_nothing_for_fewer()
    {
        var svc = new ChartSnapshotService();

        var png = svc.RenderSparklinePng(new[] { 1.0, 1.2, 1.1 }, 120, 60, up: true);

        Assert.NotNull(png);
        // The first four bytes must be the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png!.Take(4));
        Assert.Null(svc.RenderSparklinePng(new[] { 1.0 }, 120, 60, up: true));
    }

    [Fact]
    public void Texts_fall_back_to_english_then_to_the_key()
    {
        Assert.Equal("Subscription expired", Loc.T("hubLic.expiredTitle"));
        Assert.Equal("no.such.key", Loc.T("no.such.key"));
    }
}
