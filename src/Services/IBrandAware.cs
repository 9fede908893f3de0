namespace DorlaZo.Mobile.Services;

/// <summary>Notified when the branding changes.</summary>
public interface IBrandAware
{
    /// <summary>
    /// Called after the branding changes so the implementer can refresh what it shows.
    /// </summary>
    void BrandChanged();
}
