/*
 * When an Add to wire.ExposureCFDs brings an item with a nonzero Short, waits for exposureListView
 * to gain any position or size, giving up after three seconds.
 */
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using System.Collections.Specialized;

namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    public QuotesTab()
    {
        InitializeComponent();

        wire.ExposureCFDs.CollectionChanged += OnExposureCollectionChanged;
    }

    private async void OnExposureCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add actions are handled; removals, moves, replacements and resets are ignored.
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewItems == null)
            return;

        bool hasExposureSymbol = false;
        foreach (var item in e.NewItems)
        {
            switch (item)
            {
                case ExposureCFD cfd when cfd.Short != 0: hasExposureSymbol = true; break;
                case RfqExposureSymbol rfq when rfq.Short != 0: hasExposureSymbol = true; break;
            }
            // One nonzero Short is enough, so the scan stops at the first match.
            if (hasExposureSymbol) break;
        }

        if (!hasExposureSymbol)
            return;

        try
        {
            // Wait for layout to be ready (collection changed may fire before layout)
            await Task.Delay(500);
            var layoutTask = exposureListView.WaitForLayoutAsync(v => v.X != 0 || v.Y != 0 || v.Width != 0 || v.Height != 0);
            var delayTask = Task.Delay(3000);
            // If the 3000 ms delay finishes first, the layout wait is abandoned.
            var doneTask = await Task.WhenAny(layoutTask, delayTask);
            if (doneTask == delayTask)
                return;

            // Awaiting the finished task again rethrows any exception it faulted with, which the
            // empty catch then swallows.
            await layoutTask;
        }
        catch
        {
        }
    }
}
