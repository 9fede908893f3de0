namespace DorlaZo.Mobile.Services;

/// <summary>
/// Light / Dark theme switch.
///
/// The switch replaces the colour values held in the application resources,
/// so every DynamicResource reference repaints with no re-parse. Colours that
/// live outside the resources (converter constants, hand-coded tints) are
/// refreshed through IThemeRefresh.
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// Only "light" and "dark" are recognised. Any other stored value is treated as unset.
    /// </summary>
    private const string StorageKey = "mt4_theme";

    // Converters implementing IThemeRefresh, so the hard-coded tab colours
    // repaint on a theme flip. Weak so this static list never roots a
    // converter that the XAML has otherwise let go of.
    private static readonly List<WeakReference<IThemeRefresh>> _refreshers = new();

    public static bool IsLight { get; private set; }

    public static void Register(IThemeRefresh refresher)
    {
        // Locked because Register and NudgeConverterColours can run on different threads.
        lock (_refreshers) _refreshers.Add(new WeakReference<IThemeRefresh>(refresher));
    }

    /// <summary>
    /// Values are #RRGGBB or #AARRGGBB with alpha first, as Color.FromArgb reads them, so
    /// "#11FFFFFF" is white at 17/255, about 7% opacity. Both palettes must hold the same keys.
    /// Apply only overwrites keys present, so a key missing from one palette keeps the other
    /// theme's colour.
    /// </summary>
    private static readonly Dictionary<string, string> Dark = new()
    {
        ["Bg"] = "#0B1020",         ["Canvas"] = "#070C17",
        ["Surface"] = "#0E1526",    ["Surface2"] = "#131C30",
        ["Surface3"] = "#1D2740",   ["Field"] = "#151E34",
        ["Line"] = "#11FFFFFF",     ["Line2"] = "#21FFFFFF",
        ["Txt"] = "#EEF3F9",        ["Muted"] = "#8F9DB2",
        ["Muted2"] = "#606E86",     ["Accent"] = "#20F0FF",
        ["AccentDim"] = "#1F20F0FF", ["OnAccent"] = "#04121A",
        ["SwitchThumb"] = "#EEF3F9",
        ["Up"] = "#26D0A5",         ["UpDim"] = "#2226D0A5",
        ["Down"] = "#FF5D6C",       ["DownDim"] = "#22FF5D6C",
        ["Gold"] = "#E8B866",       ["Warn"] = "#F5B544",
        ["AvatarFg"] = "#20F0FF",   ["Orange"] = "#FF4D00",
        ["AuthGradientStart"] = "#100F2E", ["AuthGradientEnd"] = "#1A1046",
        ["AuthFieldBg"] = "#0DFFFFFF", ["AuthFieldBorder"] = "#4DFFFFFF",
        ["AuthInk"] = "#E8EDF5", ["AuthIcon"] = "#8B97AD", ["AuthPlaceholder"] = "#7C88A0",
        ["AuthPillBg"] = "#0FFFFFFF", ["AuthPillBorder"] = "#24FFFFFF",
        ["AuthCardBg"] = "#9E0B1020", ["AuthCardBorder"] = "#21FFFFFF",
        ["OnUp"] = "#04241A",
        // 60% wash so the plan card still reads over a busy chart.
        ["Scrim"] = "#9904070E",
    };

    private static readonly Dictionary<string, string> Light = new()
    {
        ["Bg"] = "#EEF1F6",         ["Canvas"] = "#FFFFFF",
        ["Surface"] = "#FFFFFF",    ["Surface2"] = "#F4F6FA",
        ["Surface3"] = "#E6EAF2",   ["Field"] = "#F1F4F9",
        ["Line"] = "#1A101828",     ["Line2"] = "#2B101828",
        ["Txt"] = "#101828",        ["Muted"] = "#546070",
        ["Muted2"] = "#6E7889",     ["Accent"] = "#0A7F92",
        ["AccentDim"] = "#1A0A7F92", ["OnAccent"] = "#FFFFFF",
        ["SwitchThumb"] = "#FFFFFF",
        ["Up"] = "#00875A",         ["UpDim"] = "#1C00875A",
        ["Down"] = "#D1263C",       ["DownDim"] = "#1AD1263C",
        ["Gold"] = "#9A6B12",       ["Warn"] = "#F5B544",
        ["AvatarFg"] = "#0A7F92",   ["Orange"] = "#E04600",
        // Lavender auth gradient.
        ["AuthGradientStart"] = "#E9E7F6", ["AuthGradientEnd"] = "#E2DDF3",
        ["AuthFieldBg"] = "#0A101828", ["AuthFieldBorder"] = "#40101828",
        ["AuthInk"] = "#222B3B", ["AuthIcon"] = "#6E7889", ["AuthPlaceholder"] = "#8A94A6",
        ["AuthPillBg"] = "#0F101828", ["AuthPillBorder"] = "#24101828",
        ["AuthCardBg"] = "#F2FFFFFF", ["AuthCardBorder"] = "#21101828",
        ["OnUp"] = "#FFFFFF",
        ["Scrim"] = "#66101828",
    };

    public static void Init()
    {
        var saved = Microsoft.Maui.Storage.Preferences.Default.Get(StorageKey, "");
        var light = saved switch
        {
            "light" => true,
            "dark" => false,
            // First run: match the system.
            _ => Application.Current?.RequestedTheme == AppTheme.Light,
        };
        Apply(light, persist: false);
    }

    public static void Set(bool light) => Apply(light, persist: true);
    public static void Toggle() => Set(!IsLight);

    private static void Apply(bool light, bool persist)
    {
        var res = Application.Current?.Resources;
        // Without application resources nothing changes: IsLight is not updated and nothing is
        // persisted.
        if (res == null) return;
        var palette = light ? Light : Dark;
        foreach (var (key, hex) in palette)
            res[key] = Color.FromArgb(hex);

        // The avatar gradient is a brush rather than a colour, so it is
        // rebuilt for the chosen theme.
        res["AvatarBrush"] = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(light ? "#E9EEF7" : "#2C3F5C"), 0f),
            new GradientStop(Color.FromArgb(light ? "#DBE3F0" : "#18233A"), 1f),
        }, new Point(0, 0), new Point(1, 1));

        // Lets the platform chrome (status bar, window backdrop) follow the
        // chosen theme as well.
        if (Application.Current != null)
            Application.Current.UserAppTheme = light ? AppTheme.Light : AppTheme.Dark;

        // Updated only after the resources and UserAppTheme are written, so refreshers reading
        // IsLight see the new theme.
        IsLight = light;
        if (persist)
            Microsoft.Maui.Storage.Preferences.Default.Set(StorageKey, light ? "light" : "dark");

        // Converters and the hard-coded tab colours are outside the
        // resources; repaint those surfaces too.
        NudgeConverterColours();
    }

    private static void NudgeConverterColours()
    {
        // Only the first window's page is refreshed.
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        (page?.BindingContext as IThemeRefresh)?.RefreshThemeColors();

        // Refresh the shell's current page context as well.
        var current = Shell.Current?.CurrentPage;
        (current?.BindingContext as IThemeRefresh)?.RefreshThemeColors();

        // Live targets are collected under the lock and invoked outside it. Dead references are
        // pruned on every flip.
        var live = new List<IThemeRefresh>(_refreshers.Count);
        lock (_refreshers)
        {
            _refreshers.RemoveAll(wr =>
            {
                if (!wr.TryGetTarget(out IThemeRefresh? r) || r == null) return true;
                live.Add(r);
                return false;
            });
        }
        // Posted to the main thread, so these repaint after Apply returns. The two page contexts
        // above refresh synchronously on the caller's thread.
        foreach (var r in live)
            MainThread.BeginInvokeOnMainThread(r.RefreshThemeColors);
    }
}
