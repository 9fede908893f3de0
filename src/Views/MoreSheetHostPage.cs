/*
 * Shows an empty, transparent page with Shell's navigation bar hidden.
 */
namespace DorlaZo.Mobile.Views;

public sealed class MoreSheetHostPage : ContentPage
{
    public MoreSheetHostPage()
    {
        Shell.SetNavBarIsVisible(this, false);
        BackgroundColor = Colors.Transparent;
        Content = new Grid();
    }
}
