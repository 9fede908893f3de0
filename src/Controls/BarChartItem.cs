/*
 * Feeds bar data to a GraphicsView. BarChart holds the items, the orientation and the diverging
 * flag as bindable properties. Any change to one of them copies all current values into its
 * BarChartDrawable and invalidates the view so it repaints. An items source that raises collection
 * change events triggers the same refresh for as long as it is the source.
 */
namespace DorlaZo.Mobile.Controls;

/// <summary>One bar of a <see cref="BarChart"/>.</summary>
public sealed class BarChartItem
{
    public string Label { get; init; } = "";
    public double Value { get; init; }
    public string? ValueText { get; init; }
    public Color? Color { get; init; }
}

public enum BarChartOrientation { Vertical, Horizontal }

/// <summary>A bar chart view: a GraphicsView painted by <see cref="BarChartDrawable"/>.</summary>
public class BarChart : GraphicsView
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource), typeof(IEnumerable<BarChartItem>), typeof(BarChart), null, propertyChanged: Changed);

    public static readonly BindableProperty OrientationProperty = BindableProperty.Create(
        nameof(Orientation), typeof(BarChartOrientation), typeof(BarChart), BarChartOrientation.Vertical, propertyChanged: Changed);

    public static readonly BindableProperty DivergingProperty = BindableProperty.Create(
        nameof(Diverging), typeof(bool), typeof(BarChart), false, propertyChanged: Changed);

    /// <summary>
    /// Each chart has one drawable, set in the constructor, and Refresh updates it in place rather
    /// than replacing it.
    /// </summary>
    private readonly BarChartDrawable _drawable = new();

    public BarChart() => Drawable = _drawable;

    public IEnumerable<BarChartItem>? ItemsSource
    {
        get => (IEnumerable<BarChartItem>?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public BarChartOrientation Orientation
    {
        get => (BarChartOrientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public bool Diverging
    {
        get => (bool)GetValue(DivergingProperty);
        set => SetValue(DivergingProperty, value);
    }

    private static void Changed(BindableObject b, object? oldValue, object? newValue)
    {
        var chart = (BarChart)b;
        // This runs for all three properties. For Orientation and Diverging the old and new values
        // are not collections, so subscriptions stay as they are. A new list is watched only when
        // it both raises change events and holds BarChartItem.
        if (oldValue is System.Collections.Specialized.INotifyCollectionChanged oldList)
            oldList.CollectionChanged -= chart.OnItemsChanged;
        if (newValue is System.Collections.Specialized.INotifyCollectionChanged newList && newValue is IEnumerable<BarChartItem>)
            newList.CollectionChanged += chart.OnItemsChanged;
        chart.Refresh();
    }

    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        // The items are copied into a list, so the drawable paints a snapshot, and null gives an
        // empty list. Edits to a list that raises no events stay unseen until the next refresh.
        _drawable.Items = ItemsSource?.ToList() ?? [];
        _drawable.Orientation = Orientation;
        _drawable.Diverging = Diverging;
        Invalidate();
    }
}
