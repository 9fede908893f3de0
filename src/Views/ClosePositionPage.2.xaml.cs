using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>
/// Close (full or partial) of an open position. The position's ticket
/// arrives as the <c>ticket</c> query parameter.
/// </summary>
[QueryProperty(nameof(Ticket), "ticket")]
public partial class ClosePositionPage : ContentPage
{
    private readonly ClosePositionViewModel? _vm;

    /// <summary>
    /// Write-only: Shell assigns it from the "ticket" query parameter, and blank values are ignored
    /// rather than reaching the view model.
    /// </summary>
    public string Ticket { set => Apply(value); }

    public ClosePositionPage()
    {
        InitializeComponent();
        Shell.SetNavBarIsVisible(this, false);
        // Null when the XAML sets no ClosePositionViewModel as BindingContext; every later use is
        // null-guarded.
        _vm = BindingContext as ClosePositionViewModel;
    }

    void Apply(string? ticket)
    {
        if (string.IsNullOrWhiteSpace(ticket)) return;
        // Decode in case the caller URL-encoded the digits.
        var decoded = Uri.UnescapeDataString(ticket);
        _vm?.ApplyTicket(decoded);
    }

    /// <summary>
    /// async void, so an exception from OnDisappearingAsync is not observed by the caller.
    /// </summary>
    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        if (_vm is not null) await _vm.OnDisappearingAsync();
    }
}
