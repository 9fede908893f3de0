/*
 * Shows the registration screen: tapped labels open legal documents through the system launcher,
 * and each appearance runs the bound view model's load command.
 */
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Services;
using System.Runtime.CompilerServices;

namespace DorlaZo.Mobile.Views;

public partial class RegisterPage : ContentPage {
  private async void OnLabelTermsTapped(object? sender, EventArgs e) => await Launcher.OpenAsync("https://www.broker.example/legal-documents/terms-and-conditions");
  private async void OnLabelPrivacyTapped(object? sender, EventArgs e) => await Launcher.OpenAsync("https://www.broker.example/legal-documents/privacy-policy");
  private async void OnLabelRiskTapped(object? sender, EventArgs e) => await Launcher.OpenAsync("https://www.broker.example/legal-documents/risk-warning/");
  public RegisterPage(RegisterViewModel viewModel) {
    this.InitializeComponent();
    BindableLayout.SetItemTemplate(ConsentsList, CreateConsentItemTemplate());
    base.BindingContext = viewModel;
  }

  /// <summary>
  /// Loads on every appearance, not only the first; if the binding context is not a
  /// RegisterViewModel, nothing runs.
  /// </summary>
  protected override void OnAppearing() {
    base.OnAppearing();
    (BindingContext as RegisterViewModel)?.LoadCommand.Execute(null);
  }
}
