using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    private static readonly string[] RailChipOrder = ["fav", "raisers", "fallers", "forex", "metals", "indices", "crypto", "energies", "commodities"];

    // Reset both the "selected" visual state AND the scale that press animations may have left on the chip.
    private static void ApplyRailChipSelection(Border? chip, bool isSelected)
    {
        if (chip is null) return;
        // The theme is read on every call, so chips always match the current palette. A missing
        // Application falls back to the light palette.
        var t = Application.Current?.RequestedTheme == AppTheme.Dark ? RailChipTheme.Dark : RailChipTheme.Light;
        // Unselected chips get a fully transparent fill, so only the stroke outlines them.
        chip.BackgroundColor = isSelected ? Color.FromArgb(t.AmberSoft) : Color.FromArgb("#00000000");
        chip.Stroke = Color.FromArgb(isSelected ? t.Amber : t.Line);
        chip.Scale = 1.0;
        chip.TranslationY = 0;
        if (chip.Content is Label lbl)
        {
            lbl.TextColor = Color.FromArgb(isSelected ? t.Amber : t.Ink2);
            lbl.CharacterSpacing = isSelected ? 0.8 : 0.6;
            lbl.FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None;
        }
    }

    private void InitThemeAndChips()
    {
        ApplyTabTheme();
        // This keeps the palette in step when the system theme flips while the page is already on
        // screen.
        Microsoft.Maui.Controls.Application.Current!.RequestedThemeChanged += OnRequestedThemeChanged;
        // The tab switcher creates a new QuotesTab every time the user navigates, which means InitializeComponent
        // re-renders the XAML with $primary (always light-mode). We must re-apply the theme on every Page.Appearing
        // so that tapping Quotes while dark mode is active immediately shows the dark palette.
        Appearing += (_, _) =>
        {
            var app = Microsoft.Maui.Controls.Application.Current;
            if (app is not null)
            {
                app.RequestedThemeChanged -= OnRequestedThemeChanged;
                app.RequestedThemeChanged += OnRequestedThemeChanged;
            }
            ApplyTabTheme(); BuildRailChips();
        };
        Disappearing += (_, _) =>
        {
            var app = Microsoft.Maui.Controls.Application.Current;
            if (app is not null) app.RequestedThemeChanged -= OnRequestedThemeChanged;
        };
    }

    private void OnRequestedThemeChanged(object? sender, AppThemeChangedEventArgs e) => ApplyTabTheme();

    private void OnMoverCellTapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is not DashboardViewModel vm) return;
        var movers = vm.VisibleMovers;
        int visibleCount = vm.MoversVisibleCount;
        // The loop stops at both MoversVisibleCount and the list length, so only movers currently
        // shown can open a chart, and a tapped symbol outside that range is ignored.
        for (int i = 0; i < visibleCount && i < movers.Count; i++)
        {
            if (e.Parameter is string sym && movers[i].Symbol == sym)
            {
                // SelectedSymbol is set before the chart command runs.
                vm.SelectedSymbol = movers[i].Symbol;
                vm.OpenChartCommand.Execute(movers[i].Symbol);
                return;
            }
        }
    }

    protected override bool OnBackButtonPressed()
    {
        if (BindingContext is not DashboardViewModel vm)
            return base.OnBackButtonPressed();

        // Priority: drawer open → close drawer; search open → close search; category mode → into price mode → exit.
        if (vm.IsAddSymbolOpen) { vm.IsAddSymbolOpen = false; return true; }
        if (vm.IsSearchOpen) { vm.ToggleSearchCommand.Execute(null); return true; }
        // Back in category mode returns to price mode instead of leaving the page, so a second
        // press is needed to exit.
        if (vm.IsCategoryMode) { vm.SelectedMode = DashboardViewModel.Price; return true; }
        return base.OnBackButtonPressed();
    }

}
