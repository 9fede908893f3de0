/*
 * Builds one horizontal row in code: a small dot colored from the item's Importance through an
 * app-wide converter, a time string, and a title that truncates at the tail. The bindings resolve
 * against whatever binding context the row receives.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace DorlaZo.Mobile.Views;

public partial class HubTab : ContentPage
{
	private partial class ExplorePreviewTemplate
	{
		internal object LoadDataTemplate()
		{
			HorizontalStackLayout row = new HorizontalStackLayout
			{
				Spacing = 7.0
			};

			Label importanceDot = new Label
			{
				Text = "●",
				FontSize = 9.0,
				VerticalOptions = LayoutOptions.Center
			};
			object converter = null;
			// If there is no current application, or "ImpColor" is missing or is not an
			// IValueConverter, the binding runs without a converter.
			Application.Current?.Resources.TryGetValue("ImpColor", out converter);
			importanceDot.SetBinding(Label.TextColorProperty, new Binding("Importance", converter: converter as IValueConverter));
			row.Children.Add(importanceDot);

			Label timeLabel = new Label
			{
				FontSize = 12.0,
				FontFamily = "Courier",
				VerticalOptions = LayoutOptions.Center,
				FlowDirection = FlowDirection.LeftToRight
			};
			timeLabel.SetBinding(Label.TextProperty, new Binding("TimeStr"));
			// A dynamic resource follows later changes to "Muted2", such as a theme switch.
			timeLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
			row.Children.Add(timeLabel);

			Label titleLabel = new Label
			{
				FontSize = 12.0,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			titleLabel.SetBinding(Label.TextProperty, new Binding("Title"));
			titleLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
			row.Children.Add(titleLabel);

			return row;
		}
	}
}
