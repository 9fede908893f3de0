using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Branding;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The broker gate: resolves the broker code through the directory, fetches that broker's
/// whitelabel documents, caches them, then goes on to sign-in; or continues without a code.
/// </summary>
public partial class BrokerViewModel : ObservableObject
{
    private readonly IBrokerDirectory _directory;
    private readonly WhitelabelClient _client;
    private readonly BrandStore _store;

    [ObservableProperty] private BrandingDocument? _brand;
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    public BrokerViewModel(IBrokerDirectory directory, WhitelabelClient client, BrandStore store)
    {
        _directory = directory;
        _client = client;
        _store = store;
    }

    [RelayCommand]
    private async Task Continue()
    {
        if (IsLoading) return;
        ErrorMessage = "";
        IsLoading = true;
        try
        {
            var found = await _directory.ResolveAsync(Code);
            if (!found.Found) { ErrorMessage = found.Refusal ?? HttpBrokerDirectory.UnknownCodeMessage; return; }
            var key = BrandStore.KeyFor(found.Entry.Code);
            // Nothing reachable keeps what the cache holds for this broker.
            var set = await _client.FetchAsync(found.Entry.GatewayUrl);
            if (set != null) _store.Save(key, set);
            else set = _store.Load(key);
            Brand = set?.Branding;
            await Shell.Current.GoToAsync("//login");
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private Task UseDefault() => Shell.Current.GoToAsync("//login");
}
