namespace DorlaZo.Mobile.Branding;

using System.Text.Json;

/// <summary>
/// Disk cache for per-broker whitelabel documents, one directory per broker under a
/// caller-supplied root.
///
/// <para>
/// Keyed by broker code so the right broker's branding is available on first paint
/// without a network round-trip. Switching brokers therefore costs a directory lookup,
/// not a spinner.
/// </para>
///
/// <para>Each document is stored as the EXACT JSON text the server sent. Reserialising
/// through JsonSerializer would change the document's fingerprint whenever the server
/// reorders keys, which change detection would then misread as an update.</para>
///
/// <para>Disk format: <c>meta.json</c> carrying only <c>fetchedAt</c> and the fingerprint,
/// plus each document that was present, verbatim — named <c>branding.json</c>,
/// <c>terminal-config.json</c> and <c>client-features.json</c>. A missing file IS "that
/// document is absent", so an older cache written before a document existed still loads —
/// as a stock section.</para>
/// </summary>
public sealed class BrandStore
{
    private readonly string _root;

    /// <summary>
    /// Rooted at a caller-supplied directory so production and tests (a temp dir) are the
    /// same code path rather than a test double that diverges from the real disk behaviour.
    /// </summary>
    public BrandStore(string rootDirectory) => _root = rootDirectory;

    /// <summary>
    /// Directory key for a broker: the normalised code, or <c>"default"</c> when none is
    /// selected.
    /// </summary>
    public static string KeyFor(string? brokerCode)
    {
        var n = HttpBrokerDirectory.NormalizeCode(brokerCode);
        // An empty normalised code maps to "default" so a missing broker still gets its own
        // directory instead of the root.
        return n.Length == 0 ? "default" : n;
    }

    private string Dir(string key) => Path.Combine(_root, key);

    /// <summary>True when this broker has anything cached.</summary>
    public bool Has(string key) => File.Exists(Path.Combine(Dir(key), "meta.json"));

    /// <summary>Everything that was cached for the broker, or null when nothing is or it can't be read.</summary>
    public BrandSet? Load(string key)
    {
        var dir = Dir(key);
        if (!File.Exists(Path.Combine(dir, "meta.json"))) return null;
        try
        {
            BrandingDocument? branding = null;
            var brandingPath = Path.Combine(dir, "branding.json");
            if (File.Exists(brandingPath))
                branding = BrandingDocument.Parse(File.ReadAllText(brandingPath));

            var config = TerminalConfigDocument.Stock;
            var cfgPath = Path.Combine(dir, "terminal-config.json");
            if (File.Exists(cfgPath))
                config = TerminalConfigDocument.Parse(File.ReadAllText(cfgPath));

            var features = ClientFeaturesDocument.None;
            var ftPath = Path.Combine(dir, "client-features.json");
            if (File.Exists(ftPath))
                features = ClientFeaturesDocument.Parse(File.ReadAllText(ftPath));

            var fetchedAt = DateTimeOffset.MinValue;
            using (var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "meta.json"))))
                if (Json.Str(meta.RootElement, "fetchedAt") is { } s
                    && DateTimeOffset.TryParse(s, out var t)) fetchedAt = t;

            return new BrandSet
            {
                Branding  = branding,
                Config    = config,
                Features  = features,
                FetchedAt = fetchedAt,
            };
        }
        catch { return null; }
    }

    /// <summary>Write all three documents. The set is small and written rarely; simplicity wins.</summary>
    public void Save(string key, BrandSet set)
    {
        var dir = Dir(key);
        Directory.CreateDirectory(dir);
        // Document files are written before meta.json, so a crash before meta.json is written
        // leaves Has false for a broker that had no cache before.
        WriteOrDelete(Path.Combine(dir, "branding.json"),         set.Branding?.Raw);
        // Stock documents have empty Raw and are stored as a missing file, matching how Load reads
        // absence.
        WriteOrDelete(Path.Combine(dir, "terminal-config.json"),  set.Config.Raw.Length > 0 ? set.Config.Raw : null);
        WriteOrDelete(Path.Combine(dir, "client-features.json"),  set.Features.Raw.Length > 0 ? set.Features.Raw : null);

        // The round-trip "O" format keeps the offset, so DateTimeOffset.TryParse in Load restores
        // the same instant.
        var meta = "{\"fetchedAt\":\"" + set.FetchedAt.ToString("O") + "\",\"fingerprint\":\"" + set.Fingerprint + "\"}";
        WriteAtomic(Path.Combine(dir, "meta.json"), meta);
    }

    /// <summary>Remove a broker's cache.</summary>
    public void Clear(string key)
    {
        var dir = Dir(key);
        // Deleting the directory also removes meta.json, so Has turns false for this broker.
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// A document that vanished (stock again) must also drop its file, or <see cref="Load"/>
    /// keeps resurrecting it.
    /// </summary>
    private static void WriteOrDelete(string path, string? content)
    {
        if (content is null) { if (File.Exists(path)) File.Delete(path); return; }
        WriteAtomic(path, content);
    }

    /// <summary>
    /// Write-then-rename so a crash or backgrounding mid-write can't leave a half-file that
    /// <see cref="Load"/> then fails to parse.
    /// </summary>
    private static void WriteAtomic(string path, string content)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        // Overwriting move replaces the target in one step; a crash before it leaves only the .tmp
        // file, which Load ignores.
        File.Move(tmp, path, overwrite: true);
    }
}
