/*
 * Builds in code the visual tree for one chart-template row: a two-column grid with a tappable
 * name and subtitle on the left and a delete button on the right. The row's binding context is the
 * template item, so both actions look up commands on the nearest ancestor ChartViewModel and pass
 * the item along. Accessibility descriptions come from translated bindings.
 */
using Microsoft.Maui.Controls.Xaml;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class ChartPage : ContentPage
{
    private sealed partial class ChartTemplateRow
    {
        /// <summary>
        /// Each call creates a new Grid, so every row gets its own element tree.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var grid = new Grid
            {
                ColumnSpacing = 8,
                Padding = new Thickness(2, 7),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            var info = new VerticalStackLayout { Spacing = 1 };
            Grid.SetColumn(info, 0);
            // The description goes on the stack because the whole stack is the tap target.
            info.SetBinding(SemanticProperties.DescriptionProperty, Translate("chart.templates.apply"));

            var tap = new TapGestureRecognizer();
            // A relative source is needed because a plain path would be resolved against the item,
            // which has no ApplyTemplateCommand.
            tap.SetBinding(
                TapGestureRecognizer.CommandProperty,
                new Binding(
                    "ApplyTemplateCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ChartViewModel))));
            // The "." path passes the row's own item, so the command knows which template to
            // apply.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            info.GestureRecognizers.Add(tap);

            var nameLabel = new Label { FontSize = 13.5 };
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(ChartTemplateItem.Name)));
            // A dynamic resource tracks later replacements of "Txt" at runtime.
            nameLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
            info.Children.Add(nameLabel);

            var subtitleLabel = new Label { FontSize = 11 };
            subtitleLabel.SetBinding(Label.TextProperty, new Binding(nameof(ChartTemplateItem.Subtitle)));
            subtitleLabel.SetDynamicResource(Label.TextColorProperty, "Muted");
            info.Children.Add(subtitleLabel);

            grid.Children.Add(info);

            var deleteButton = new Button();
            Grid.SetColumn(deleteButton, 1);
            deleteButton.SetDynamicResource(VisualElement.StyleProperty, "HpRowActionDangerButton");
            deleteButton.SetBinding(Button.TextProperty, new Binding(nameof(ChartTemplateItem.DeleteText)));
            deleteButton.SetBinding(SemanticProperties.DescriptionProperty, Translate("chart.templates.delete"));
            deleteButton.SetBinding(
                Button.CommandProperty,
                new Binding(
                    "DeleteTemplateCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ChartViewModel))));
            deleteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(deleteButton);

            return grid;
        }

        /// <summary>
        /// ProvideValue is called directly with no service provider, and its result is the binding
        /// for the key's translation.
        /// </summary>
        private static BindingBase Translate(string key)
            => ((IMarkupExtension<BindingBase>)new TrExtension { Key = key }).ProvideValue(null!);
    }
}
