namespace DorlaZo.Mobile.Branding;

/// <summary>
/// The white-label per-app build descriptor.
///
/// A whitelabel BUILD ships one of these as the asset
/// <c>whitelabel-build.json</c>. It answers which directory to consult,
/// which brand to start on while offline, and whether this build is
/// <i>locked</i> to exactly one gateway.
///
/// Absent (no asset) → NOT a build: the stock generic terminal.
/// </summary>
public sealed class BuildManifest
{
    public const string FileName = "whitelabel-build.json";

    /// <summary>The build's application name, when the manifest names one.</summary>
    public string? AppName { get; private set; }

    /// <summary>The build's short name, when the manifest names one.</summary>
    public string? ShortName { get; private set; }
    public string? DirectoryBase { get; private set; }
    public string? LockedBrokerCode { get; private set; }
    public string? LockedBrokerGatewayUrl { get; private set; }
    public string? LockedBrokerName { get; private set; }

    /// <summary>True when the manifest names a locked broker with a usable
    /// gateway URL.</summary>
    public bool IsLocked => !string.IsNullOrEmpty(LockedBrokerGatewayUrl);

    /// <summary>The brand cache shipped inside the manifest, usable before
    /// any network refresh; null when absent or malformed.</summary>
    public BrandSet? InitialCache { get; private set; }

    /// <summary>
    /// A single process-wide instance with every field null, so it reads as an unlocked stock
    /// build.
    /// </summary>
    public static readonly BuildManifest Shared = new();

    /// <summary>Throws on a malformed manifest; the caller turns that into
    /// one build-fault line.</summary>
    public static BuildManifest Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var r = doc.RootElement;
        var m = new BuildManifest { AppName = Json.Str(r, "appName"), ShortName = Json.Str(r, "shortName"),
            DirectoryBase = Json.Url(r, "directoryBase")?.TrimEnd('/') };
        if (Json.Obj(r, "lockedBroker") is { } lb)
        {
            // The locked code goes through the same normalisation as a typed code, so a bad code
            // is stored as "".
            m.LockedBrokerCode = HttpBrokerDirectory.NormalizeCode(Json.Str(lb, "code"));
            // Only the gateway URL decides IsLocked; a lock with a code but no usable URL leaves
            // the build unlocked.
            m.LockedBrokerGatewayUrl = Json.Url(lb, "gatewayUrl")?.TrimEnd('/');
            m.LockedBrokerName = Json.Str(lb, "name");
        }
        if (Json.Obj(r, "initialCache") is { } ic)
        {
            // A bad cache never sinks the manifest; the build just
            // starts cold.
            try
            {
                Branding.BrandingDocument? branding = null;
                if (ic.TryGetProperty("branding", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.Object)
                    branding = Branding.BrandingDocument.Parse(b.GetRawText());
                // Each missing section falls back to its stock or empty value, so a partial cache
                // still loads.
                Branding.TerminalConfigDocument config = Branding.TerminalConfigDocument.Stock;
                if (ic.TryGetProperty("terminalConfig", out var tc) && tc.ValueKind == System.Text.Json.JsonValueKind.Object)
                    config = Branding.TerminalConfigDocument.Parse(tc.GetRawText());
                var features = Branding.ClientFeaturesDocument.None;
                if (ic.TryGetProperty("clientFeatures", out var cf) && cf.ValueKind == System.Text.Json.JsonValueKind.Object)
                    features = Branding.ClientFeaturesDocument.Parse(cf.GetRawText());
                // MinValue marks the cache as never fetched, so any real fetch counts as newer.
                m.InitialCache = new BrandSet { Branding = branding, Config = config, Features = features, FetchedAt = DateTimeOffset.MinValue };
            }
            catch { m.InitialCache = null; }
        }
        return m;
    }
}
