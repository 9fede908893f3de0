using System;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

/// <summary>
/// Close (full or partial) of an open position. The position's ticket
/// arrives as the <c>ticket</c> query parameter.
/// </summary>
public partial class ClosePositionPage : ContentPage
{
    public ClosePositionPage() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<ClosePositionViewModel>())
    {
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
