namespace DorlaZo.Mobile.Branding;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Everything the app learned about its broker from one fetch of its whitelabel documents.
/// Treated as a single unit: disk and memory hold either a complete set or the previous
/// complete set.
/// </summary>
public sealed class BrandSet
{
    /// <summary>
    /// The broker's branding document, or null when the broker publishes none or it could
    /// not be read; consumers then fall back to stock branding.
    /// </summary>
    public BrandingDocument? Branding { get; init; }

    /// <summary>Terminal-level switches. <see cref="TerminalConfigDocument.Stock"/> when the broker publishes none.</summary>
    public TerminalConfigDocument Config { get; init; } = TerminalConfigDocument.Stock;

    /// <summary>Per-client feature flags. <see cref="ClientFeaturesDocument.None"/> when the broker publishes none.</summary>
    public ClientFeaturesDocument Features { get; init; } = ClientFeaturesDocument.None;

    /// <summary>When the set was fetched.</summary>
    public DateTimeOffset FetchedAt { get; init; } = DateTimeOffset.MinValue;

    /// <summary>A value that changes exactly when any of the three documents does.</summary>
    public string Fingerprint
    {
        get
        {
            var material = (Branding?.Raw ?? "") + "\u0001" + Config.Raw + "\u0001" + Features.Raw;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
            // The first 16 hex characters are the first 8 bytes of the SHA-256 digest, which is
            // enough for change detection.
            return Convert.ToHexString(hash)[..16];
        }
    }

    /// <summary>
    /// No broker selected, or nothing reachable and nothing cached: no branding document and
    /// stock terminal config and features.
    /// </summary>
    public static readonly BrandSet Stock = new();
}
