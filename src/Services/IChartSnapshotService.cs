namespace DorlaZo.Mobile.Services;

/// <summary>Renders a small price line as a PNG, for the chart card attached to a post.</summary>
public interface IChartSnapshotService
{
    byte[]? RenderSparklinePng(IReadOnlyList<double> closes, int width, int height, bool up);
}
