using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The Register form over the CRM's shared form: countries, the form's account types and its
/// consent checkboxes come from <see cref="SaphyteService"/>; submit sends the answers.
/// </summary>
public partial class RegisterViewModel : ObservableObject
{
    private readonly SaphyteService _saphyte;

    public ObservableCollection<Country> Countries { get; } = new();
    public ObservableCollection<string> AccountTypes { get; } = new();
    public ObservableCollection<ConsentItem> Consents { get; } = new();

    [ObservableProperty] private string _firstName = "";
    [ObservableProperty] private string _lastName = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private Country? _selectedCountry;
    [ObservableProperty] private string? _selectedAccountType;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isSubmitted;
    [ObservableProperty] private string _errorMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    public RegisterViewModel(SaphyteService saphyte) => _saphyte = saphyte;

    [RelayCommand]
    private async Task Load()
    {
        // The country list doubles as a loaded flag, so Load runs its fetch only once.
        if (Countries.Count > 0) return;
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            var countries = await _saphyte.CountriesAsync();
            // Both fetches finish before any list is filled, so a failure leaves everything empty
            // and a later Load retries.
            var spec = await _saphyte.FormAsync();
            foreach (var c in countries) Countries.Add(c);
            foreach (var t in spec.AccountTypes) AccountTypes.Add(t);
            // The first account type is preselected; it is null when the form has none.
            SelectedAccountType = AccountTypes.FirstOrDefault();
            foreach (var c in spec.Consents)
                Consents.Add(new ConsentItem { InputName = c.InputName, Text = c.Text, Required = c.Required, Value = c.Value });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Submit()
    {
        // The IsBusy guard stops a double submit, and stops a submit while Load is still running.
        if (IsBusy) return;
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName)
            || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Phone)
            || SelectedCountry == null || (AccountTypes.Count > 0 && string.IsNullOrEmpty(SelectedAccountType)))
        {
            ErrorMessage = Loc.T("register.missingField");
            return;
        }
        // Every required consent must be ticked; optional ones may stay unticked.
        if (Consents.Any(c => c.Required && !c.Accepted))
        {
            ErrorMessage = Loc.T("register.needConsent");
            return;
        }

        var answers = new Dictionary<string, string>
        {
            ["first_name"] = FirstName.Trim(),
            ["last_name"] = LastName.Trim(),
            ["email"] = Email.Trim(),
            ["phone"] = Phone.Trim(),
            ["country"] = SelectedCountry.Id,
        };
        if (!string.IsNullOrEmpty(SelectedAccountType)) answers["account_type"] = SelectedAccountType;
        // Several subscription consents share one input_name; their values travel comma-joined.
        foreach (var g in Consents.Where(c => c.Accepted).GroupBy(c => c.InputName))
            answers[g.Key] = string.Join(",", g.Select(c => c.Value));

        IsBusy = true;
        try
        {
            var reason = await _saphyte.SubmitAsync(answers);
            // SubmitAsync returns null on success, else the reason is shown as the error.
            if (reason != null) ErrorMessage = reason;
            else IsSubmitted = true;
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }
}
