namespace DorlaZo.Mobile.Views;

/// <summary>One "I copy" row of <see cref="SocialPortfolioPage"/>; its XAML is SocialPortfolioPage.xaml.</summary>
public partial class SocialPortfolioCopyRow : ContentView
{
    public SocialPortfolioCopyRow() => InitializeComponent();
}
