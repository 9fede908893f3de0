// Stand-in for the phone platform (Android) that MAUI runs on here; not a real device.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace DorlaZo.StandIn.Platform;

/// <summary>A small JSON file of string maps, saved on every change (the phone's own storage).</summary>
sealed class JsonStore(string path)
{
    readonly object _gate = new();
    Dictionary<string, Dictionary<string, string>>? _data;

    Dictionary<string, Dictionary<string, string>> Data
    {
        get
        {
            if (_data != null) return _data;
            try
            {
                _data = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
                    : null;
            }
            catch (JsonException) { _data = null; }
            return _data ??= new();
        }
    }

    public T Use<T>(string? shared, bool write, Func<Dictionary<string, string>, T> f)
    {
        lock (_gate)
        {
            var key = shared ?? "";
            if (!Data.TryGetValue(key, out var map)) Data[key] = map = new();
            var result = f(map);
            if (write)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, path, true);
            }
            return result;
        }
    }
}

/// <summary>
/// Each sharedName is a separate map inside the one preferences.json, whereas Android keeps a
/// separate SharedPreferences file per name.
/// </summary>
sealed class StandInPreferences(JsonStore store) : IPreferences
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public bool ContainsKey(string key, string? sharedName = null) => store.Use(sharedName, false, m => m.ContainsKey(key));
    public void Remove(string key, string? sharedName = null) => store.Use(sharedName, true, m => m.Remove(key));
    public void Clear(string? sharedName = null) => store.Use(sharedName, true, m => { m.Clear(); return 0; });

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        if (value is null) { Remove(key, sharedName); return; }
        string text = value switch
        {
            string s => s,
            bool b => b ? "true" : "false",
            int or long or float or double or decimal => Convert.ToString(value, Inv)!,
            DateTime d => d.ToBinary().ToString(Inv),
            DateTimeOffset o => o.ToString("O", Inv),
            _ => throw new NotSupportedException($"Preferences: type {typeof(T)} is not supported."),
        };
        store.Use(sharedName, true, m => m[key] = text);
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var text = store.Use(sharedName, false, m => m.TryGetValue(key, out var v) ? v : null);
        if (text == null) return defaultValue;
        var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            object v = t switch
            {
                _ when t == typeof(string) => text,
                _ when t == typeof(bool) => bool.Parse(text),
                _ when t == typeof(int) => int.Parse(text, Inv),
                _ when t == typeof(long) => long.Parse(text, Inv),
                _ when t == typeof(float) => float.Parse(text, Inv),
                _ when t == typeof(double) => double.Parse(text, Inv),
                _ when t == typeof(decimal) => decimal.Parse(text, Inv),
                _ when t == typeof(DateTime) => DateTime.FromBinary(long.Parse(text, Inv)),
                _ when t == typeof(DateTimeOffset) => DateTimeOffset.Parse(text, Inv, DateTimeStyles.RoundtripKind),
                _ => throw new NotSupportedException($"Preferences: type {typeof(T)} is not supported."),
            };
            return (T)v;
        }
        catch (FormatException) { return defaultValue; }
        catch (OverflowException) { return defaultValue; }
    }
}

/// <summary>
/// Values are kept as plain text in securestorage.json, whereas Android's SecureStorage encrypts
/// them with a key held in the Android Keystore.
/// </summary>
sealed class StandInSecureStorage(JsonStore store) : ISecureStorage
{
    public Task<string?> GetAsync(string key) =>
        Task.FromResult(store.Use(null, false, m => m.TryGetValue(key, out var v) ? v : null));
    public Task SetAsync(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        store.Use(null, true, m => m[key] = value);
        return Task.CompletedTask;
    }
    public bool Remove(string key) => store.Use(null, true, m => m.Remove(key));
    public void RemoveAll() => store.Use(null, true, m => { m.Clear(); return 0; });
}

sealed class StandInFileSystem(string dataDir) : IFileSystem
{
    public string CacheDirectory => Dir("cache");
    public string AppDataDirectory => Dir("files");

    string Dir(string name)
    {
        var d = Path.Combine(dataDir, name);
        Directory.CreateDirectory(d);
        return d;
    }

    static string? Find(string filename)
    {
        var rel = filename.Replace('\\', '/').TrimStart('/');
        foreach (var dir in PhonePlatform.PackageDirs())
        {
            var p = Path.Combine(dir, rel);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Reads from the PackageDirs folders in order instead of the APK's assets; the first folder
    /// holding the file wins, and a miss throws FileNotFoundException.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename)
    {
        var p = Find(filename) ?? throw new FileNotFoundException($"Not in the app package: {filename}", filename);
        return Task.FromResult<Stream>(File.OpenRead(p));
    }

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(Find(filename) != null);
}

sealed class StandInAppInfo : IAppInfo
{
    public string PackageName => "com.dorlazo.mobile";
    public string Name => "DorlaZo";
    public string VersionString => "1.0.0";
    public Version Version => new(1, 0, 0);
    public string BuildString => "1";
    public AppTheme RequestedTheme => PhonePlatform.SystemTheme;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Does nothing here; on Android it opens the app's page in the system settings.
    /// </summary>
    public void ShowSettingsUI() { }
}

sealed class StandInDeviceInfo : IDeviceInfo
{
    public string Model => "stand-in";
    public string Manufacturer => "stand-in";
    public string Name => "stand-in phone";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    // Physical: the app's screenshot tour only runs on a virtual device.
    public DeviceType DeviceType => DeviceType.Physical;
}

sealed class StandInHaptics : IHapticFeedback
{
    public bool IsSupported => true;
    /// <summary>
    /// Only counts the request for HapticCount; a phone would vibrate.
    /// </summary>
    public void Perform(HapticFeedbackType type) => Interlocked.Increment(ref PhonePlatform.hapticCount);
}

sealed class StandInLauncher : ILauncher, IBrowser
{
    static Task<bool> Open(Uri uri)
    {
        PhonePlatform.LastOpenedUri = uri;
        lock (PhonePlatform.OpenedUris) PhonePlatform.OpenedUris.Add(uri);
        return Task.FromResult(true);
    }
    /// <summary>
    /// Every URI is reported openable and every open succeeds, only recording the URI, whereas
    /// Android checks for an app that can handle it and can return false.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Open(uri);
    public Task<bool> OpenAsync(OpenFileRequest request) =>
        Open(new Uri(Path.GetFullPath(request.File?.FullPath ?? ".")));
    public Task<bool> TryOpenAsync(Uri uri) => Open(uri);
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open(uri);
}

sealed class StandInClipboard : IClipboard
{
    public bool HasText => !string.IsNullOrEmpty(PhonePlatform.ClipboardText);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text)
    {
        PhonePlatform.ClipboardText = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<string?> GetTextAsync() => Task.FromResult(PhonePlatform.ClipboardText);
}

sealed class StandInMediaPicker : IMediaPicker
{
    /// <summary>
    /// No picker UI appears: each photo call, capture included, hands back NextPickedPhoto once and
    /// clears it, and the video calls always act as if the user cancelled.
    /// </summary>
    public bool IsCaptureSupported => false;

    static FileResult? Take()
    {
        var p = PhonePlatform.NextPickedPhoto;
        PhonePlatform.NextPickedPhoto = null;
        return p == null ? null : new FileResult(Path.GetFullPath(p));
    }

    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(Take());
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
        Task.FromResult(Take() is { } f ? new List<FileResult> { f } : new List<FileResult>());
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(Take());
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
}
