/*
 * Builds in code the quote sheet's price section and its specification overlay, binding every
 * label, tap and button by path to a DashboardViewModel and never setting values directly.
 * RegisterGlobalRef caches the view model and stores the page in a static field. OnDisappearing
 * stops the quote stream and clears that field. The built views take their values from the
 * BindingContext they inherit once placed in the page.
 */
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.ViewModels;
using System.Text.Json;

namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    #region Initialisers
    // To initialize a QuotesTab component:
    private DashboardViewModel? _viewModel;
    /// <summary>
    /// Static, so it is shared by every QuotesTab and points at whichever page last called
    /// RegisterGlobalRef. It is null after OnDisappearing.
    /// </summary>
    private static QuotesTab? _globalRef;

    /// <summary>
    /// Call this only after BindingContext is set. If the context is missing or is another type,
    /// the as cast leaves _viewModel null.
    /// </summary>
    private void RegisterGlobalRef()
    {
      // Define the UI Dependency Chain
      _viewModel = BindingContext as DashboardViewModel;

      // Define Global References for the target partial class components
      _globalRef = this;
    }
    #endregion

    #region Unload
    // To unload the QuotesTab component:
    protected override void OnDisappearing()
    {
      base.OnDisappearing();
      // The stream is stopped before the static reference is cleared.
      StopQuoteStream();

      // Clear the reference so no updates are pushed to a page that is no longer visible.
      _globalRef = null;
    }
    #endregion

    #region Sheet layout
    // Bid remainder, buy action, ask price parts and the spec / depth buttons of the quote sheet.
    private View BuildSheetPriceSection()
    {
      var bidRestLabel = new Label();
      // String paths like this are not checked at compile time, unlike the nameof paths. A
      // misspelt path leaves the label empty rather than throwing.
      bidRestLabel.SetBinding(Label.TextProperty, "SheetItem.BidRest");

      var bidFracLabel = new Label();
      bidFracLabel.SetBinding(Label.TextProperty, "SheetItem.BidFrac");

      var buyCapsLabel = new Label();
      buyCapsLabel.SetBinding(Label.TextProperty, nameof(DashboardViewModel.BuyCapsLabel));

      var buyTap = new TapGestureRecognizer();
      // The recognizer gets its binding context from the Border it is added to, so the command
      // resolves once that Border is in the page.
      buyTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(DashboardViewModel.TradeFromSheetCommand));

      var buyBox = new Border { Content = buyCapsLabel };
      buyBox.GestureRecognizers.Add(buyTap);

      var askLeadLabel = new Label();
      askLeadLabel.SetBinding(Label.TextProperty, "SheetItem.AskLead");

      var askRestLabel = new Label();
      askRestLabel.SetBinding(Label.TextProperty, "SheetItem.AskRest");

      var askFracLabel = new Label();
      askFracLabel.SetBinding(Label.TextProperty, "SheetItem.AskFrac");

      var specButton = new Button();
      specButton.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.OpenSpecCommand));

      var depthButton = new Button();
      depthButton.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.OpenDepthFromSheetCommand));

      return new VerticalStackLayout
      {
        Children =
        {
          new HorizontalStackLayout { Children = { bidRestLabel, bidFracLabel } },
          buyBox,
          new HorizontalStackLayout { Children = { askLeadLabel, askRestLabel, askFracLabel } },
          new HorizontalStackLayout { Children = { specButton, depthButton } }
        }
      };
    }

    // Specification overlay: dimmed background, symbol header, close button, spec rows and loading indicator.
    private View BuildSpecOverlay()
    {
      var overlay = new Grid();
      overlay.SetBinding(VisualElement.IsVisibleProperty, nameof(DashboardViewModel.IsSpecOpen));

      var background = new BoxView { Color = Colors.Black, Opacity = 0.2 };
      var backgroundTap = new TapGestureRecognizer();
      backgroundTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(DashboardViewModel.CloseSpecCommand));
      background.GestureRecognizers.Add(backgroundTap);

      var backgroundButton = new Button { BackgroundColor = Colors.Transparent };
      // The box and this transparent button both run CloseSpecCommand. Added after the box in the
      // same cell, the button lies above it and takes taps on the dim area.
      backgroundButton.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.CloseSpecCommand));

      var symbolLabel = new Label();
      symbolLabel.SetBinding(Label.TextProperty, "SheetItem.Symbol");

      var closeButton = new Button();
      closeButton.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.CloseSpecCommand));

      var specList = new CollectionView { ItemTemplate = CreateSpecRowTemplate() };
      specList.SetBinding(ItemsView.ItemsSourceProperty, nameof(DashboardViewModel.SpecRows));

      var specLoading = new ActivityIndicator();
      specLoading.SetBinding(ActivityIndicator.IsRunningProperty, nameof(DashboardViewModel.IsSpecLoading));
      // One property drives both running and visibility, so the indicator takes no space when
      // nothing is loading.
      specLoading.SetBinding(VisualElement.IsVisibleProperty, nameof(DashboardViewModel.IsSpecLoading));

      var container = new VerticalStackLayout
      {
        Children =
        {
          new HorizontalStackLayout { Children = { symbolLabel, closeButton } },
          specList,
          specLoading
        }
      };

      // Children in one Grid cell stack in the order they are added. The container goes last so
      // its controls sit above both close-on-tap layers.
      overlay.Children.Add(background);
      overlay.Children.Add(backgroundButton);
      overlay.Children.Add(container);
      return overlay;
    }
    #endregion
}
