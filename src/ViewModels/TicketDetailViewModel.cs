using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One support ticket: its thread and a public reply.</summary>
public partial class TicketDetailViewModel : ObservableObject
{
    private readonly ApiService _api;
    /// <summary>
    /// Empty until LoadAsync runs, and Reply sends nothing while it is empty.
    /// </summary>
    private string _id = "";

    public ObservableCollection<TicketMessage> Messages { get; } = new();

    [ObservableProperty] private SupportTicket? _ticket;
    [ObservableProperty] private string _replyText = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    public TicketDetailViewModel(ApiService api) => _api = api;

    public async Task LoadAsync(string id)
    {
        _id = id;
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            var t = await _api.GetTicketAsync(id);
            // A null ticket counts as a load failure, and a thrown exception shows its message
            // instead.
            if (t == null) ErrorMessage = Loc.T("tickets.loadFailed");
            else MainThread.BeginInvokeOnMainThread(() => Show(t));
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    private void Show(SupportTicket t)
    {
        Ticket = t;
        Messages.Clear();
        foreach (var m in t.Messages) Messages.Add(m);
    }

    [RelayCommand]
    private async Task Reply()
    {
        // IsLoading doubles as the busy flag, so a reply cannot start during a load or while
        // another reply is sending.
        if (IsLoading || string.IsNullOrWhiteSpace(ReplyText) || _id.Length == 0) return;
        IsLoading = true;
        ErrorMessage = "";
        try
        {
            var (t, err) = await _api.ReplyTicketAsync(_id, ReplyText.Trim());
            // On error the reply text is kept for another try.
            if (err != null) { ErrorMessage = err; return; }
            ReplyText = "";
            // The ticket returned with the reply replaces the whole shown thread.
            if (t != null) MainThread.BeginInvokeOnMainThread(() => Show(t));
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }
}
