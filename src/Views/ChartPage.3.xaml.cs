using DorlaZo.Mobile.ViewModels;
using QueryPropertyAttribute = Microsoft.Maui.Controls.QueryPropertyAttribute;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(SymbolParam), "symbol")]
public partial class ChartPage : Microsoft.Maui.Controls.ContentPage
{
}
