using Microsoft.Maui.Controls;
using DorlaZo.Mobile.ViewModels;
using Microsoft.Maui.Platform;
#if ANDROID
using Android.Content;
using Android.Provider;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
#endif

namespace DorlaZo.Mobile.Views;

public partial class CopyTab : ContentPage
{
    public CopyTab()
    {
        InitializeComponent();
    }
}
