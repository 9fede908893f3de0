/*
 * Code-behind that loads this resource dictionary's XAML markup when constructed.
 */
using Microsoft.Maui.Controls.Xaml;

namespace DorlaZo.Mobile.Resources.Styles;

public partial class QuaroToLight : ResourceDictionary
{
    public QuaroToLight()
    {
        InitializeComponent();
    }
}
