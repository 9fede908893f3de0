using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using MauiMessaging = Microsoft.Maui.Messaging;

namespace DorlaZo.Mobile.Views;

public partial class CopyTab : ContentPage
{
    
}
