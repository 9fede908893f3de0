/*
 * Trading and notification defaults live as typed Preferences entries, read through Get and
 * written through Set. Each setter writes its value and then raises Changed, so listeners can
 * re-read any setting.
 */
using System.Globalization;

namespace DorlaZo.Mobile.Services;

/// <summary>The user's trading and notification defaults, kept in Preferences.</summary>
public static class TradingPrefs
{
    /// <summary>
    /// Raised after every write, even when the new value equals the stored one; it does not say
    /// which setting changed.
    /// </summary>
    public static event Action? Changed;

    public static bool OneClickEnabled { get => Get(false); set => Set(value); }
    public static double OneClickVolume { get => Get(0.10); set => Set(value); }
    public static double DefaultLots { get => Get(0.10); set => Set(value); }
    public static int MaxDeviationPoints { get => Get(10); set => Set(value); }
    public static bool ConfirmOrders { get => Get(true); set => Set(value); }
    public static bool AutoAttachSlTp { get => Get(false); set => Set(value); }
    public static int AutoSlPoints { get => Get(200); set => Set(value); }
    public static int AutoTpPoints { get => Get(400); set => Set(value); }
    /// <summary>"exchange" or "local".</summary>
    public static string ChartTimezone { get => Get("exchange"); set => Set(value); }
    /// <summary>Culture code of the number look: "en-US", "de-DE" or "fr-FR".</summary>
    public static string NumberFormat { get => Get("en-US"); set => Set(value); }
    public static bool NotifyTrades { get => Get(true); set => Set(value); }
    public static bool NotifyPending { get => Get(true); set => Set(value); }
    public static bool NotifyAlerts { get => Get(true); set => Set(value); }
    public static bool NotifyNews { get => Get(false); set => Set(value); }
    public static bool SoundOnFill { get => Get(true); set => Set(value); }

    /// <summary>An amount with two decimals in the chosen number look, e.g. 1 234,56.</summary>
    public static string FormatAmount(double value)
        => value.ToString("N2", CultureInfo.GetCultureInfo(NumberFormat));

    /// <summary>
    /// The key is "prefs." plus the calling property's name, so DefaultLots reads
    /// "prefs.DefaultLots". The fallback's type picks the Preferences overload, and the fallback is
    /// returned when nothing is stored.
    /// </summary>
    private static T Get<T>(T fallback, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        => Preferences.Default.Get("prefs." + name, fallback);

    private static void Set<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // The write happens before Changed fires, so handlers already read the new value.
        Preferences.Default.Set("prefs." + name, value);
        Changed?.Invoke();
    }
}
