namespace DorlaZo.Mobile.Branding;

/// <summary>Resolves a broker code to its endpoint.</summary>
public interface IBrokerDirectory
{
    /// <summary>
    /// Returns a resolution for the given broker code; the token allows the lookup to be cancelled.
    /// </summary>
    Task<BrokerResolution> ResolveAsync(string code, CancellationToken ct = default);
}
