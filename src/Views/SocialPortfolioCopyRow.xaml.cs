namespace DorlaZo.Mobile.Views;

/// <summary>One "I copy" row of <see cref="SocialPortfolioPage"/>.</summary>
public partial class SocialPortfolioCopyRow : ContentView
{
    public SocialPortfolioCopyRow() => InitializeComponent();
}
