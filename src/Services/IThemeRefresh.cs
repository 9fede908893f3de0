namespace DorlaZo.Mobile.Services;

/// <summary>A view model whose colours are computed in code and must be recomputed on a theme switch.</summary>
public interface IThemeRefresh
{
    void RefreshThemeColors();
}
