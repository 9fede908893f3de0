/*
 * Builds one trader card in code: a rounded avatar with an optional logo and a verified tick, then
 * the name, the return and risk figures, a new tag, and either a copied label or a copy button.
 * Each element binds to the item set as the card's BindingContext. Colours and styles come from
 * theme resource keys. The profile tap and the copy button both reach a command on the enclosing
 * ContentPage's BindingContext and pass the item itself as the parameter.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

public partial class SocialTab : ContentPage
{
    private sealed partial class StripTraderTemplate
    {
        /// <summary>
        /// Creates a new element tree on each call, so cards never share controls, and returns the
        /// root Border typed as object.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // The fixed 118-unit width lets cards line up evenly whatever the name or figure
            // lengths.
            var card = new Border
            {
                WidthRequest = 118d,
                Padding = new Thickness(10d, 12d),
            };
            // SetDynamicResource looks the style up by key and reapplies it if the resource
            // dictionary later changes that key.
            card.SetDynamicResource(VisualElement.StyleProperty, "HpCard");

            var openProfile = new TapGestureRecognizer();
            // FindAncestor walks up the visual tree to the nearest ContentPage, and the path then
            // reads the command from that page's BindingContext instead of from the item.
            openProfile.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("BindingContext.OpenStripProfileCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
            // The "." path passes the whole bound item as the command parameter.
            openProfile.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            card.GestureRecognizers.Add(openProfile);

            var stack = new VerticalStackLayout
            {
                Spacing = 6d,
                HorizontalOptions = LayoutOptions.Center,
            };

            var avatarHost = new Grid
            {
                HorizontalOptions = LayoutOptions.Center,
            };

            // A corner radius of half the 52-unit size (26) rounds the square border into a
            // circle.
            var avatar = new Border
            {
                WidthRequest = 52d,
                HeightRequest = 52d,
                StrokeThickness = 0d,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(26d, 26d, 26d, 26d) },
            };
            avatar.SetBinding(VisualElement.BackgroundColorProperty, "AvatarColor");

            var avatarContent = new Grid();

            var initials = new Label
            {
                FontSize = 21d,
                FontAttributes = FontAttributes.Bold,
                TextColor = new Color(1f, 1f, 1f, 1f),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            initials.SetBinding(Label.TextProperty, "AvatarText");
            avatarContent.Children.Add(initials);

            // This is added to the grid after the initials, so it draws over them and covers them
            // whenever HasLogo makes it visible.
            var logo = new Image
            {
                Aspect = Aspect.AspectFill,
            };
            logo.SetBinding(VisualElement.IsVisibleProperty, "HasLogo");
            logo.SetBinding(Image.SourceProperty, "LogoUrl");
            avatarContent.Children.Add(logo);

            avatar.Content = avatarContent;
            avatarHost.Children.Add(avatar);

            // Sharing the avatar host grid and aligning End/End puts the tick at the avatar's
            // bottom-right corner.
            var verifiedBadge = new Label
            {
                Text = "\u2713",
                FontSize = 12d,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0d, 0d, -2d, -2d),
            };
            verifiedBadge.SetBinding(VisualElement.IsVisibleProperty, "Verified");
            verifiedBadge.SetDynamicResource(Label.TextColorProperty, "Accent");
            avatarHost.Children.Add(verifiedBadge);

            stack.Children.Add(avatarHost);

            var nameLabel = new Label
            {
                FontSize = 12d,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            nameLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
            stack.Children.Add(nameLabel);

            var statsRow = new HorizontalStackLayout
            {
                Spacing = 6d,
                HorizontalOptions = LayoutOptions.Center,
            };

            // A left-to-right flow keeps the characters of the return string in their own order
            // under a right-to-left page flow, and the monospace font keeps digit widths even.
            var returnLabel = new Label
            {
                FontSize = 12d,
                FontAttributes = FontAttributes.Bold,
                FontFamily = "Courier",
                FlowDirection = FlowDirection.LeftToRight,
            };
            returnLabel.SetBinding(Label.TextProperty, "ReturnStr");
            returnLabel.SetBinding(Label.TextColorProperty, "ReturnColor");
            statsRow.Children.Add(returnLabel);

            var riskLabel = new Label
            {
                FontSize = 10d,
                FontAttributes = FontAttributes.Bold,
                Padding = new Thickness(5d, 1d),
                VerticalOptions = LayoutOptions.Center,
            };
            riskLabel.SetBinding(Label.TextProperty, "RiskStr");
            // When HasRisk is false the label is hidden, and the stats row shows only the return.
            riskLabel.SetBinding(VisualElement.IsVisibleProperty, "HasRisk");
            riskLabel.SetBinding(Label.TextColorProperty, "RiskColor");
            riskLabel.SetDynamicResource(VisualElement.BackgroundColorProperty, "Field");
            statsRow.Children.Add(riskLabel);

            stack.Children.Add(statsRow);

            var newTag = new Label
            {
                FontSize = 9.5,
                FontAttributes = FontAttributes.Bold,
                Padding = new Thickness(5d, 1d),
                HorizontalOptions = LayoutOptions.Center,
            };
            newTag.SetBinding(Label.TextProperty, "NewTag");
            newTag.SetBinding(VisualElement.IsVisibleProperty, "IsNew");
            newTag.SetDynamicResource(Label.TextColorProperty, "Accent");
            newTag.SetDynamicResource(VisualElement.BackgroundColorProperty, "Field");
            stack.Children.Add(newTag);

            var copiedLabel = new Label
            {
                FontSize = 11d,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
            };
            // The cast lets ProvideValue return a BindingBase for the translation key, and null is
            // passed as its service provider.
            copiedLabel.SetBinding(Label.TextProperty,
                ((IMarkupExtension<BindingBase>)new TrExtension { Key = "social.copiedBadge" }).ProvideValue(null));
            // The copied label shows when Copied is true, while the copy button below uses its own
            // NotCopied flag.
            copiedLabel.SetBinding(VisualElement.IsVisibleProperty, "Copied");
            copiedLabel.SetDynamicResource(Label.TextColorProperty, "Up");
            stack.Children.Add(copiedLabel);

            var copyButton = new Button
            {
                FontSize = 11d,
                HeightRequest = 28d,
                Padding = new Thickness(14d, 0d),
                HorizontalOptions = LayoutOptions.Center,
            };
            copyButton.SetBinding(Button.TextProperty,
                ((IMarkupExtension<BindingBase>)new TrExtension { Key = "social.copyThis" }).ProvideValue(null));
            copyButton.SetBinding(VisualElement.IsVisibleProperty, "NotCopied");
            // Same ancestor lookup as the profile tap, but this one reads the copy command from
            // the page's BindingContext.
            copyButton.SetBinding(Button.CommandProperty,
                new Binding("BindingContext.OpenStripCopyCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
            copyButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            copyButton.SetDynamicResource(VisualElement.StyleProperty, "HpPrimaryButton");
            stack.Children.Add(copyButton);

            card.Content = stack;
            // The avatar host, name, stats row, new tag, copied label and button are stacked top
            // to bottom in the order they were added.
            return card;
        }
    }
}
