using System.Globalization;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One line of the symbol specification overlay: a section title or a name/value pair.</summary>
public sealed record SpecDisplayRow
{
    public string Label { get; init; } = "";
    public bool IsHeader { get; init; }
    public Thickness LabelMargin { get; init; }
    public string Value { get; init; } = "";
    public Color ValueColor { get; init; } = Tok.Get("Txt", "#FFE6EDF7");

    public static SpecDisplayRow Header(string text) => new() { Label = text, IsHeader = true };

    /// <summary>
    /// Value rows are indented 8 under their section header.
    /// </summary>
    private static SpecDisplayRow Row(string key, string value) =>
        new() { Label = Loc.T(key), Value = value, LabelMargin = new Thickness(8, 0, 0, 0) };

    /// <summary>
    /// Invariant culture with up to five decimals and trailing zeros dropped: 1.50 gives "1.5",
    /// 0.00001 gives "0.00001" and 100000 gives "100000".
    /// </summary>
    private static string N(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each array index is the numeric mode from the spec, so the order must match it. Out-of-range
    /// modes are left out below.
    /// </summary>
    private static readonly string[] TradeModes = ["disabled", "longOnly", "shortOnly", "closeOnly", "full"];
    private static readonly string[] ExecModes = ["request", "instant", "market", "exchange"];

    /// <summary>The spec in sections: contract, trading, costs and margin; absent values are left out.</summary>
    public static IEnumerable<SpecDisplayRow> From(SymbolSpecDto s)
    {
        yield return Header(Loc.T("symbolInfo.contract"));
        yield return Row("symbolInfo.contractSize", N(s.ContractSize));
        yield return Row("symbolInfo.digits", s.Digits.ToString(CultureInfo.InvariantCulture));
        yield return Row("symbolInfo.pointSize", N(s.Point));
        if (s.TickSize is { } ts) yield return Row("symbolInfo.tickSize", N(ts));
        if (s.TickValue is { } tv) yield return Row("symbolInfo.tickValue", N(tv));
        // Empty currency and path strings are left out. Isin is also checked for null.
        if (s.BaseCurrency != "") yield return Row("symbolInfo.baseCurrency", s.BaseCurrency);
        if (s.QuoteCurrency != "") yield return Row("symbolInfo.profitCurrency", s.QuoteCurrency);
        if (!string.IsNullOrEmpty(s.Isin)) yield return Row("symbolInfo.isin", s.Isin!);
        if (s.Path != "") yield return Row("symbolInfo.path", s.Path);

        yield return Header(Loc.T("symbolInfo.secTrading"));
        if (s.TradeMode is { } tm && tm >= 0 && tm < TradeModes.Length)
            yield return Row("symbolInfo.trading", Loc.T("symbolInfo.tradeModes." + TradeModes[tm]));
        if (s.ExecutionMode is { } em && em >= 0 && em < ExecModes.Length)
            yield return Row("symbolInfo.execution", Loc.T("symbolInfo.execModes." + ExecModes[em]));
        yield return Row("symbolInfo.minPosition", N(s.MinLot));
        yield return Row("symbolInfo.maxPosition", N(s.MaxLot));
        yield return Row("symbolInfo.lotStep", N(s.LotStep));
        if (s.VolumeLimit is { } vl) yield return Row("symbolInfo.volumeLimit", N(vl));
        yield return Row("symbolInfo.stopsLevel", $"{N(s.StopsLevel)} {Loc.T("symbolInfo.pts")}");
        yield return Row("symbolInfo.freezeLevel", $"{N(s.FreezeLevel)} {Loc.T("symbolInfo.pts")}");

        yield return Header(Loc.T("symbolInfo.costs"));
        // Only an explicit false counts as fixed, so a null SpreadFloating shows as floating.
        yield return Row("symbolInfo.spreadType", s.SpreadFloating == false
            ? $"{Loc.T("symbolInfo.fixed")} {N(s.Spread)}" : Loc.T("symbolInfo.floating"));
        // A with-expression copies the row to override only its colour.
        yield return Row("symbolInfo.swapLong", N(s.SwapLong)) with { ValueColor = Sign(s.SwapLong) };
        yield return Row("symbolInfo.swapShort", N(s.SwapShort)) with { ValueColor = Sign(s.SwapShort) };

        // When none of the three margin values is present, the margin section, header included, is
        // left out and the enumeration ends here.
        if (s.MarginInitial is null && s.MarginMaintenance is null && s.MarginHedged is null) yield break;
        yield return Header(Loc.T("symbolInfo.margin"));
        if (s.MarginInitial is { } mi) yield return Row("symbolInfo.marginInitial", N(mi));
        if (s.MarginMaintenance is { } mm) yield return Row("symbolInfo.marginMaintenance", N(mm));
        if (s.MarginHedged is { } mh) yield return Row("symbolInfo.marginHedged", N(mh));
    }

    /// <summary>
    /// Negative values show in Down, positive values in Up, and zero in the normal text colour.
    /// </summary>
    private static Color Sign(double v) =>
        v < 0 ? Tok.Get("Down", "#FF5D6C") : v > 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Txt", "#FFE6EDF7");
}
