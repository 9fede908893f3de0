namespace DorlaZo.Mobile.ViewModels;

using DorlaZo.Mobile.Models;

/// <summary>Return over the BoardPeriod window. The baseline is the last equity point at or before the cutoff and it is
///  compared with the latest point. When no point lies that far back, the lifetime return of the series is used. When
///  there is no equity series at all, the server's return map is used.</summary>
public static class CopyPeriodMath
{
    /// <summary>
    /// One day in milliseconds (86,400,000), so each period below is a whole number of days.
    /// </summary>
    private const double Day = 86_400_000d;
    /// <summary>
    /// Board period keys. A key missing here gives a zero offset, so Cutoff returns the current
    /// time.
    /// </summary>
    private static readonly Dictionary<string, double> PeriodMs = new()
    {
        ["w1"] = 7 * Day, ["m1"] = 30 * Day, ["m3"] = 91 * Day, ["m6"] = 182 * Day, ["y1"] = 365 * Day,
    };

    /// <summary>UTC timestamp the BoardPeriod selector filters back to. A period without an entry gives the current time.</summary>
    public static DateTime Cutoff(string period)
        => DateTime.UtcNow.AddMilliseconds(-(PeriodMs.TryGetValue(period, out var ms) ? ms : 0));

    /// <summary>Return from the last point at or before the cutoff to the last point. It is null when no point lies
    ///  that far back or when the baseline is not positive.</summary>
    static double? WindowedReturn(CopyEquityPoint[] eq, string period)
    {
        var cutoff = Cutoff(period).ToUniversalTime();
        double? start = null;
        foreach (var p in eq)
        {
            // Assumes the points are in ascending time order. The loop stops at the first point
            // past the cutoff, so start ends as the last point at or before it.
            if (p.Time > cutoff) break;
            start = p.Equity;
        }
        var last = eq[^1].Equity;
        // A zero or negative baseline would divide by zero or flip the sign, so it yields null.
        // Example: start 1000 and last 1100 give +10.0.
        if (start is > 0) return (last - start.Value) / start.Value * 100d;
        return null;
    }

    public static double? ReturnFor(CopyMaster m, string period)
    {
        // At least two points are needed for any return. Without a window baseline it falls back
        // to the first-to-last lifetime return.
        if (m.Equity is { Length: >= 2 } eq)
            return WindowedReturn(eq, period) ?? ((eq[0].Equity > 0) ? (((eq[^1].Equity - eq[0].Equity) / eq[0].Equity) * 100d) : null);
        // The server map uses "1m"/"3m"/"6m" keys, not the board's "m1"-style keys. "w1" and "y1"
        // have no entry here and give null.
        return period switch
        {
            "m1" when m.ReturnPct.TryGetValue("1m", out var r1) => r1,
            "m3" when m.ReturnPct.TryGetValue("3m", out var r3) => r3,
            "m6" when m.ReturnPct.TryGetValue("6m", out var r6) => r6,
            _ => null,
        };
    }
}
