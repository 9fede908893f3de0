using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace DorlaZo.Mobile.Views;

public partial class HubTab : ContentPage
{
	private partial class ExplorePreviewTemplate
	{
		internal object LoadDataTemplate()
		{
			HorizontalStackLayout horizontalStackLayout = new HorizontalStackLayout
			{
				Spacing = 7.0
			};

			Label label = new Label
			{
				Text = "●",
				FontSize = 9.0,
				VerticalOptions = LayoutOptions.Center
			};
			object converter = null;
			// Looked up in application resources each time a row is built; if "ImpColor" is
			// missing or not an IValueConverter, Importance binds to the colour unconverted.
			Application.Current?.Resources.TryGetValue("ImpColor", out converter);
			label.SetBinding(Label.TextColorProperty, new Binding("Importance", converter: converter as IValueConverter));
			horizontalStackLayout.Children.Add(label);

			// Forced left-to-right so the time keeps its order on right-to-left pages.
			Label label2 = new Label
			{
				FontSize = 12.0,
				FontFamily = "Courier",
				VerticalOptions = LayoutOptions.Center,
				FlowDirection = FlowDirection.LeftToRight
			};
			label2.SetBinding(Label.TextProperty, new Binding("TimeStr"));
			// Dynamic, so the colour follows later changes to "Muted2".
			label2.SetDynamicResource(Label.TextColorProperty, "Muted2");
			horizontalStackLayout.Children.Add(label2);

			Label label3 = new Label
			{
				FontSize = 12.0,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			label3.SetBinding(Label.TextProperty, new Binding("Title"));
			label3.SetDynamicResource(Label.TextColorProperty, "Txt");
			horizontalStackLayout.Children.Add(label3);

			return horizontalStackLayout;
		}
	}
}
