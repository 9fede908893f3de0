/*
 * Builds the card shown for each linked account in code: a tappable bordered grid with name and
 * login on the left and balance on the right. The labels bind to the item's properties, and their
 * colors follow dynamic resources. A tap sends the item to a command on the enclosing page's
 * binding context.
 */
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.Mobile.Views;

public partial class AccountTab : ContentPage
{
	/// <summary>
	/// Resolves the view model from the running app's service container, so Application.Current,
	/// its handler and MauiContext must exist, and GetRequiredService throws if none is registered.
	/// </summary>
	public AccountTab() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<DashboardViewModel>())
	{
	}

	/// <summary>One linked-account card (the linked-accounts list's item template).</summary>
	private object LoadDataTemplate() => CreateAccountItemTemplate().CreateContent();

	/// <summary>
	/// Checks the page's own resources before the application's, and returns null if neither has
	/// the key.
	/// </summary>
	private object FindResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		return null;
	}

	private DataTemplate CreateAccountItemTemplate() => new DataTemplate(() =>
	{
		var card = new Border
		{
			Style = (Style)FindResource("HpCard"),
			Padding = new Thickness(12, 10)
		};

		var tap = new TapGestureRecognizer();
		// The card's binding context is the account, so the command comes from the nearest
		// ContentPage ancestor's binding context, and the parameter is the account itself.
		tap.SetBinding(TapGestureRecognizer.CommandProperty,
			new Binding("BindingContext.SwitchAccountCommand",
				source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
		tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
		card.GestureRecognizers.Add(tap);

		var grid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			},
			ColumnSpacing = 10
		};

		var nameLabel = new Label
		{
			FontSize = 14,
			FontAttributes = FontAttributes.Bold
		};
		nameLabel.SetBinding(Label.TextProperty, nameof(Account.Name));
		nameLabel.SetDynamicResource(Label.TextColorProperty, "Txt");

		var loginLabel = new Label
		{
			FontSize = 11
		};
		// A Login of 1234 is shown as "#1234".
		loginLabel.SetBinding(Label.TextProperty, new Binding(nameof(Account.Login), stringFormat: "#{0}"));
		loginLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");

		var info = new VerticalStackLayout
		{
			Spacing = 2,
			Children = { nameLabel, loginLabel }
		};
		Grid.SetColumn(info, 0);
		grid.Children.Add(info);

		var balanceLabel = new Label
		{
			FontSize = 14,
			FontAttributes = FontAttributes.Bold,
			FontFamily = "Courier",
			VerticalOptions = LayoutOptions.Center
		};
		balanceLabel.SetBinding(Label.TextProperty, nameof(Account.BalanceStr));
		balanceLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
		Grid.SetColumn(balanceLabel, 1);
		grid.Children.Add(balanceLabel);

		card.Content = grid;
		return card;
	});
}
