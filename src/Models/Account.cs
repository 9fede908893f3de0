/*
 * Holds the shapes of data exchanged with the server: the trading account and account list,
 * sign-in and token replies, registration and password-reset replies, and two-factor setup. It
 * also covers server capabilities, support tickets, funds summaries and requests, news, the
 * economic calendar, holidays and expirations. Most types are plain property bags. Account and
 * SupportTicket add read-only display properties computed from their own fields, and a few
 * properties carry JSON names that differ from their C# names.
 */
using System.Globalization;

namespace DorlaZo.Mobile.Models;

/// <summary>A trading account as the server sends it (sign-in, account list, hub snapshots).</summary>
public partial class Account
{
    public long Login { get; set; }
    public string? Name { get; set; }
    public string Group { get; set; } = "";
    public string Server { get; set; } = "";
    public int Leverage { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public double Margin { get; set; }
    public double FreeMargin { get; set; }
    public double MarginLevel { get; set; }
    public string Currency { get; set; } = "USD";
    public string? Email { get; set; }

    /// <summary>
    /// Money strings use invariant N2 grouping with the currency appended, whatever the device
    /// culture. Balance 1234.5 in USD reads "1,234.50 USD".
    /// </summary>
    public string BalanceStr => Money(Balance);
    public string EquityStr => Money(Equity);
    public string FreeMarginStr => Money(FreeMargin);

    /// <summary>What a picker over accounts shows for one: the dashboard's account label.</summary>
    public override string ToString() => $"#{Login} · {Currency}";

    private string Money(double v) => $"{v.ToString("N2", CultureInfo.InvariantCulture)} {Currency}";
}

public class AccountsResponse
{
    public List<Account> Accounts { get; set; } = new();
    /// <summary>
    /// Current is kept apart from the list, and nothing here checks that it names one of Accounts.
    /// </summary>
    public long Current { get; set; }
}

public class LoginResponse
{
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    public Account? Account { get; set; }
}

public class TokenResponse
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}

public class RegisterOtpResponse
{
    public string? Email { get; set; }
    public string? Message { get; set; }
}

public class ForgotResponse
{
    public string? Message { get; set; }
}

public class ResetResponse
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
}

public class TwoFactorSetup
{
    public string Secret { get; set; } = "";
    public string ProvisioningUri { get; set; } = "";
}

public class GeneratedPasswordResult
{
    public string? Password { get; set; }
}

public class ErrorDto
{
    public string? Detail { get; set; }
}

public class HealthDto
{
    public ServerCapabilities? Capabilities { get; set; }
}

/// <summary>What the server says it offers; the default assumes the plain set.</summary>
public class ServerCapabilities
{
    /// <summary>
    /// This is one shared instance with every feature on. Any code that changes its flags changes
    /// them for everything that reads Default.
    /// </summary>
    public static ServerCapabilities Default { get; } = new();
    public bool Copy { get; set; } = true;
    public bool Social { get; set; } = true;
    public bool Funds { get; set; } = true;
}

public class SupportTicket
{
    public string Id { get; set; } = "";
    public long Number { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string Status { get; set; } = "open";
    public string Category { get; set; } = "";
    public string Priority { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<TicketMessage> Messages { get; set; } = new();

    /// <summary>
    /// The label is looked up by a key built from the status, so status "pending" looks up
    /// tickets.status.pending.
    /// </summary>
    public string StatusLabel => Services.Loc.T("tickets.status." + Status);
    /// <summary>
    /// Only open and pending get their own colours; any other status falls to the grey.
    /// </summary>
    public Color StatusColor => Status switch
    {
        "open" => Color.FromArgb("#26D0A5"),
        "pending" => Color.FromArgb("#F5B94A"),
        _ => Color.FromArgb("#8A93A6"),
    };
    /// <summary>
    /// The number is used once it is positive. Number 42 gives "#42", while Number 0 with Id "a1"
    /// gives "#a1".
    /// </summary>
    public string TicketRef => "#" + (Number > 0 ? Number.ToString(CultureInfo.InvariantCulture) : Id);
    /// <summary>
    /// Title case follows invariant rules: "high" becomes "High", while a word written in all
    /// capitals is left as it is.
    /// </summary>
    public string CategoryLabel => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Category);
    public string PriorityLabel => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Priority);
    public DateTime CreatedAtLocal => ToLocal(CreatedAt);
    public DateTime UpdatedAtLocal => ToLocal(UpdatedAt);

    /// <summary>
    /// A time with no kind is taken as UTC before conversion, so a server value of 12:00 shows as
    /// 12:00 UTC in local time. A value already marked Local is returned unchanged.
    /// </summary>
    private static DateTime ToLocal(DateTime t)
        => (t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t).ToLocalTime();
}

public class TicketMessage
{
    public string Author { get; set; } = "";
    public bool FromAgent { get; set; }
    public string Body { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class TicketCreateRequest
{
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string Category { get; set; } = "";
    public string Priority { get; set; } = "";
}

public class FundsSummaryDto
{
    public double Balance { get; set; }
    public double FreeMargin { get; set; }
    public double Available { get; set; }
    /// <summary>
    /// The JSON name is pendingWithdrawals, while the C# name is Pending.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("pendingWithdrawals")]
    public double Pending { get; set; }
    public string Currency { get; set; } = "USD";
    public double DepositCap { get; set; }
    public List<FundsTransactionDto> Transactions { get; set; } = new();
}

public class FundsTransactionDto
{
    public long Id { get; set; }
    /// <summary>
    /// The JSON name is type, mapped to Kind here, as on Expiration below.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Kind { get; set; } = "";
    public string Method { get; set; } = "";
    public double Amount { get; set; }
    public string Status { get; set; } = "";
    public string Reference { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class FundsRequestDto
{
    public string Kind { get; set; } = "";
    public string Method { get; set; } = "";
    public double Amount { get; set; }
    public long Login { get; set; }
    public string? Network { get; set; }
    public string? Destination { get; set; }
    public string? BankName { get; set; }
    public string? Beneficiary { get; set; }
    public string? Swift { get; set; }
    public string? Reference { get; set; }
}

public class FundsPrefillDto
{
    public string? Method { get; set; }
    public string? Network { get; set; }
    public string? Destination { get; set; }
    public string? BankName { get; set; }
    public string? Beneficiary { get; set; }
    public string? Swift { get; set; }
    public string? Iban { get; set; }
    /// <summary>The broker's account that deposits go to (the fields above are the client's own saved details).</summary>
    public FundsPrefillDto? DepositBank { get; set; }
}

public class NewsItem
{
    public int Id { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string Author { get; set; } = "";
    public string Category { get; set; } = "";
    public int Priority { get; set; }
    public DateTime PublishedAt { get; set; }
    public string? Thumbnail { get; set; }
    public string Url { get; set; } = "";
}

public class EconomicEvent
{
    /// <summary>
    /// Time, like the Date fields further down, stays the string the server sent; nothing here
    /// parses it.
    /// </summary>
    public string Time { get; set; } = "";
    public string Event { get; set; } = "";
    public int Importance { get; set; }
    public string Currency { get; set; } = "";
    public string? Actual { get; set; }
    public string? Forecast { get; set; }
    public string? Previous { get; set; }
}

public class Holiday
{
    public string Date { get; set; } = "";
    public string Name { get; set; } = "";
    public string Country { get; set; } = "";
}

public class Expiration
{
    public string Symbol { get; set; } = "";
    public string Date { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Kind { get; set; } = "";
}
