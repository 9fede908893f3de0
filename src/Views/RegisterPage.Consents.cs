/*
 * Builds the consent list's row template in code and attaches it to ConsentsList when the register
 * page is created, so each bound ConsentItem shows as a check box and a label side by side.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views
{
    public partial class RegisterPage: ContentPage
    {
        public RegisterPage()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because that call is what assigns the named
            // ConsentsList element.
            BindableLayout.SetItemTemplate(ConsentsList, CreateConsentItemTemplate());
        }

        // Row layout for a single consent statement: a check box bound to the
        // acceptance flag and a label showing the statement text.
        private static DataTemplate CreateConsentItemTemplate()
        {
            // The factory runs once per row, so each consent item gets its own controls.
            return new DataTemplate(() =>
            {
                var acceptedCheckBox = new CheckBox();
                // TwoWay makes ticking the box write back to the item's Accepted property.
                acceptedCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(ConsentItem.Accepted), BindingMode.TwoWay));

                var textLabel = new Label();
                textLabel.SetBinding(Label.TextProperty, new Binding(nameof(ConsentItem.Text)));

                return new HorizontalStackLayout
                {
                    Children =
                    {
                        acceptedCheckBox,
                        textLabel
                    }
                };
            });
        }
    }
}
