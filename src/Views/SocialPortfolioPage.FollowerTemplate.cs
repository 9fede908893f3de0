/*
 * Builds, in code, the row template for a list of followers: an avatar circle, the follower's
 * name, and a right-aligned pair of profit and accrued-fee values, with a divider line below. Each
 * row binds to properties of its list item, while a tap on the row is sent to a command on the
 * page's own binding context. Caption text comes from TrBinding, which turns a translation key
 * into a binding.
 */
using Microsoft.Maui.Controls.Xaml;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
namespace DorlaZo.Mobile.Views;

public partial class SocialPortfolioPage : ContentPage
{
    /// <summary>
    /// Runs the TrExtension markup extension from code to get the same translated binding XAML
    /// would get; it passes null as the service provider, so the extension must build its binding
    /// without one.
    /// </summary>
    static BindingBase TrBinding(string key) => ((IMarkupExtension<BindingBase>)new TrExtension { Key = key }).ProvideValue(null!);

    // Load template — avatar + name + their profit + accrued fee
    DataTemplate LoadDataTemplate() => new DataTemplate(() =>
    {
        // Row 0 holds the follower content and row 1 holds the divider, both sized to their
        // content.
        var grid = new Grid
        {
            Padding = new Thickness(0, 8),
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };
        var gestureGroup = new TapGestureRecognizer();
        // Inside the template the binding context is the list item, so the command is looked up on
        // the binding context of the nearest ContentPage ancestor instead.
        gestureGroup.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenProfileCommand", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
        // The item's Follower value is what the profile command receives.
        gestureGroup.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("Follower"));
        grid.GestureRecognizers.Add(gestureGroup);

        // Avatar and value columns size to content and the name column takes the remaining width,
        // so a long name is what gets squeezed.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };

        // Avatar
        var avatar = new Border
        {
            WidthRequest = 32, HeightRequest = 32,
            StrokeThickness = 0,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }.Bind(Label.TextProperty, "AvatarText")
        };
        // The colour goes on the Border, and a 16 corner radius on a 32 by 32 box gives a filled
        // circle.
        avatar.SetBinding(VisualElement.BackgroundColorProperty, new Binding("AvatarColor"));
        row.Children.Add(avatar);

        // Name
        var nameStack = new Label { FontSize = 13.5, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }.Bind(Label.TextProperty, "FollowerStr").Dyn(Label.TextColorProperty, "Txt").DynFlow();
        Grid.SetColumn(nameStack, 1); row.Children.Add(nameStack);

        // Their profit + accrued fee
        var rightStack = new VerticalStackLayout { Spacing = 1, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
        // Each value line pairs a small caption on the left with its value, right-aligned within
        // the column.
        var tProf = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.End };
        var theirLabel = new Label { FontSize = 10, VerticalOptions = LayoutOptions.Center }.Dyn(Label.TextColorProperty, "Muted2");
        theirLabel.SetBinding(Label.TextProperty, TrBinding("social.portfolioTheirProfit"));
        tProf.Children.Add(theirLabel);
        tProf.Children.Add(new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, FontFamily = "Courier" }.Bind(Label.TextProperty, "TheirProfitStr").Bind(Label.TextColorProperty, "TheirProfitColor").DynFlow());
        rightStack.Children.Add(tProf);
        var feeProf = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.End };
        var feeLabel = new Label { FontSize = 10, VerticalOptions = LayoutOptions.Center }.Dyn(Label.TextColorProperty, "Muted2");
        feeLabel.SetBinding(Label.TextProperty, TrBinding("copy.fee.accrued"));
        feeProf.Children.Add(feeLabel);
        feeProf.Children.Add(new Label { FontSize = 11, FontFamily = "Courier" }.Bind(Label.TextProperty, "AccruedFeeStr").Dyn(Label.TextColorProperty, "Muted").DynFlow());
        rightStack.Children.Add(feeProf);
        Grid.SetColumn(rightStack, 2); row.Children.Add(rightStack);

        grid.Children.Add(row);

        // The divider sits in the outer grid rather than the column grid, so it spans the full row
        // width.
        var line = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 8, 0, 0) }.Dyn(BoxView.ColorProperty, "Line");
        Grid.SetRow(line, 1); grid.Children.Add(line);

        // The factory runs once per item, so every row gets its own controls and gesture
        // recognizer.
        return grid;
    });
}
