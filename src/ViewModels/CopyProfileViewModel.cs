using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>The copy centre's Profile section: my own master profile and the copies of my trades.</summary>
public partial class CopyProfileViewModel(ApiService api) : ObservableObject
{
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private MasterProfile? _profile;

    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            Profile = await api.GetCopyProfileAsync();
            Loaded = true;
        }
        finally { IsLoading = false; }
    }
}
