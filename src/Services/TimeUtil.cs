namespace DorlaZo.Mobile.Services;

/// <summary>
/// Shared time handling: converts a DateTime to Unix seconds, treating an
/// Unspecified kind as UTC and converting a Local one to UTC first.
/// </summary>
public static class TimeUtil
{
    public static long ToUnixSeconds(DateTime value)
    {
        // Unspecified is relabelled as UTC without shifting the clock value. For example,
        // 1970-01-02 00:00 Unspecified gives 86400.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        return new DateTimeOffset(utc).ToUnixTimeSeconds();
    }
}
