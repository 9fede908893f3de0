/*
 * Describes the copy-trading data exchanged with the server: providers on the board with their
 * stats and recent trades, and the follower's subscriptions and copy attempts. It also covers fee
 * state and statements, a provider's view of its followers and fee income, alerts, and the
 * provider's own profile with its update body. The types are property bags with no behaviour. Many
 * numbers are nullable, so a missing value stays distinct from zero.
 */
namespace DorlaZo.Mobile.Models;

/// <summary>A signal provider on the copy-trading board.</summary>
public class CopyMaster
{
    public long Login { get; set; }
    public string? Name { get; set; }
    public string? LogoUrl { get; set; }
    /// <summary>
    /// A nullable bool, so null, false and true are three separate states.
    /// </summary>
    public bool? Verified { get; set; }
    public string[]? StyleFlags { get; set; }
    public bool Open { get; set; }
    public string? Bio { get; set; }
    public double? LifetimeReturn { get; set; }
    public double? MaxDrawdownPct { get; set; }
    public int Followers { get; set; }
    public int HistoryDays { get; set; }
    public double? FeePercent { get; set; }
    public string? FeePeriod { get; set; }
    public CopyEquityPoint[]? Equity { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so a reply without it still leaves lookups a dictionary to
    /// search. The key strings come from the server.
    /// </summary>
    public Dictionary<string, double> ReturnPct { get; set; } = new();
    public CopyRecentTrade[]? RecentTrades { get; set; }
}

public class CopyEquityPoint
{
    public DateTime Time { get; set; }
    public double Equity { get; set; }
}

public class CopyRecentTrade
{
    public string? Symbol { get; set; }
    public string? Side { get; set; }
    public double Lots { get; set; }
    public double Profit { get; set; }
    public long TimeMs { get; set; }
}

public class CopySubscription
{
    public long Master { get; set; }
    public string? MasterName { get; set; }
    /// <summary>
    /// Keeps "proportional" when the JSON omits the field, because the initializer runs before
    /// deserialization fills the properties.
    /// </summary>
    public string Sizing { get; set; } = "proportional";
    public double Value { get; set; }
    public double MaxLotPerTrade { get; set; }
    public int MaxOpenPositions { get; set; }
    public double MaxDrawdownPercent { get; set; }
    public bool? CopySlTp { get; set; }
    /// <summary>
    /// EquityFloor and CopySlTp are nullable, so leaving them unset is different from sending zero
    /// or false.
    /// </summary>
    public double? EquityFloor { get; set; }
    public bool Enabled { get; set; }
    public bool Halted { get; set; }
    public string? HaltReason { get; set; }
    public double? LivePnl { get; set; }
    public int OpenCopies { get; set; }
}

public class CopyAttempt
{
    public long Master { get; set; }
    public string? MasterName { get; set; }
    public long? MasterTicket { get; set; }
    public string? Side { get; set; }
    public string Action { get; set; } = "";
    public string Symbol { get; set; } = "";
    public double MasterLots { get; set; }
    public double Lots { get; set; }
    /// <summary>
    /// The time and both tickets are optional here, unlike CopyRecentTrade, whose TimeMs is a plain
    /// long.
    /// </summary>
    public long? TimeMs { get; set; }
    public long? Ticket { get; set; }
    public bool Copied { get; set; }
    public string? Result { get; set; }
    public string Reason { get; set; } = "";
}

public class CopyFeeState
{
    public long Master { get; set; }
    public long Follower { get; set; }
    public double CumProfit { get; set; }
    public double AccruedFee { get; set; }
}

public class CopyFeeStatement
{
    public long Master { get; set; }
    public long Follower { get; set; }
    public double Profit { get; set; }
    public double Fee { get; set; }
    public double MasterReceived { get; set; }
    public double FollowerCharged { get; set; }
    public string Period { get; set; } = "";
    public string Result { get; set; } = "";
    public string Time { get; set; } = "";
}

public class CopyMyFollowers
{
    public bool IsMaster { get; set; }
    public int FollowerCount { get; set; }
    /// <summary>
    /// Both default to instances, so a provider with no followers still yields an empty array and a
    /// zeroed income block.
    /// </summary>
    public CopyFollowerRow[] Followers { get; set; } = Array.Empty<CopyFollowerRow>();
    public CopyFeeIncome FeeIncome { get; set; } = new();
}

public class CopyFeeIncome
{
    public double AccruedTotal { get; set; }
    /// <summary>
    /// A separate flag sits next to SettledLifetime because the double itself cannot be null.
    /// </summary>
    public bool SettledLifetimeMissing { get; set; }
    public double SettledLifetime { get; set; }
}

public class CopyFollowerRow
{
    public long Login { get; set; }
    public string? Sizing { get; set; }
    public double Value { get; set; }
    public bool Halted { get; set; }
    public bool Enabled { get; set; }
    public double? AccruedFee { get; set; }
}

public class CopyAlertDto
{
    public long TimeMs { get; set; }
    public string Kind { get; set; } = "";
    public long Master { get; set; }
    public string Reason { get; set; } = "";
}

public class MasterCopyRecord
{
    public bool Copied { get; set; }
    public long? Follower { get; set; }
    public double Lots { get; set; }
    public string Reason { get; set; } = "";
    public string? Result { get; set; }
    public long? Ticket { get; set; }
}

/// <summary>My own master profile on the copy board.</summary>
public class MasterProfile
{
    public bool IsMaster { get; set; }
    public string? Name { get; set; }
    public string? Bio { get; set; }
    public string? LogoUrl { get; set; }
    public bool Open { get; set; }
    public bool Public { get; set; }
    public double? FeePercent { get; set; }
    public string? FeePeriod { get; set; }
    /// <summary>
    /// Empty by default here but nullable in MasterProfileUpdate, so an update can carry no list at
    /// all.
    /// </summary>
    public List<long> AllowedLogins { get; set; } = new();
    public string? Link { get; set; }
}

public class MasterProfileUpdate
{
    public string? Name { get; set; }
    public string? Bio { get; set; }
    public string? LogoUrl { get; set; }
    public bool Open { get; set; }
    public bool Public { get; set; }
    public double? FeePercent { get; set; }
    public string? FeePeriod { get; set; }
    public List<long>? AllowedLogins { get; set; }
}

public class CopyLogoUploadResponse
{
    public string? LogoUrl { get; set; }
}
