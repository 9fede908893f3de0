using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

public partial class SocialPortfolioPage : ContentPage
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
    private void InitializeComponent()
    {
        BindingBase Tr(string key) =>
            ((IMarkupExtension<BindingBase>)new TrExtension { Key = key })
                .ProvideValue(new Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider());
        object Resource(string key) => Application.Current!.Resources[key];
        // Like a XAML page, the page is its own name scope (the constructor's FindByName needs one).
        Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, new Microsoft.Maui.Controls.Internals.NameScope());

        SetBinding(TitleProperty, Tr("social.folioTitle"));
        SetDynamicResource(BackgroundColorProperty, "Bg");

        var refresh = new RefreshView();
        refresh.SetBinding(RefreshView.CommandProperty, "RefreshCommand");
        refresh.SetBinding(RefreshView.IsRefreshingProperty, "IsLoading");

        var scroll = new ScrollView();
        var stack = new VerticalStackLayout { Padding = new Thickness(12d, 10d), Spacing = 10d };

        // Traders I copy
        var iCopyCard = new Border { Style = (Style)Resource("HpCard") };
        var iCopyStack = new VerticalStackLayout { Spacing = 10d };

        var iCopyTitle = new Label { FontSize = 14d, FontAttributes = FontAttributes.Bold };
        iCopyTitle.SetBinding(Label.TextProperty, Tr("social.iCopy"));
        iCopyTitle.SetDynamicResource(Label.TextColorProperty, "Txt");
        iCopyStack.Children.Add(iCopyTitle);

        var emptyStack = new VerticalStackLayout { Spacing = 4d };
        emptyStack.SetBinding(VisualElement.IsVisibleProperty, "ICopyEmpty");
        var noneLabel = new Label { FontSize = 13d };
        noneLabel.SetBinding(Label.TextProperty, Tr("copy.mine.none"));
        noneLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        emptyStack.Children.Add(noneLabel);
        var noneHintLabel = new Label { FontSize = 12d, LineBreakMode = LineBreakMode.WordWrap };
        noneHintLabel.SetBinding(Label.TextProperty, Tr("copy.mine.noneHint"));
        noneHintLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        emptyStack.Children.Add(noneHintLabel);
        iCopyStack.Children.Add(emptyStack);

        var totalsGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
        };
        totalsGrid.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("ICopyEmpty", converter: (IValueConverter)Resource("InverseBool")));

        var subsStack = new VerticalStackLayout { Spacing = 2d };
        Grid.SetColumn(subsStack, 0);
        var subsHeader = new Label { Style = (Style)Resource("HpColumnHeader") };
        subsHeader.SetBinding(Label.TextProperty, Tr("social.subsCount"));
        subsStack.Children.Add(subsHeader);
        var subsValue = new Label
        {
            FontSize = 14d,
            FontAttributes = FontAttributes.Bold,
            FontFamily = "Courier",
            FlowDirection = FlowDirection.LeftToRight,
        };
        subsValue.SetBinding(Label.TextProperty, "SubsCountStr");
        subsValue.SetDynamicResource(Label.TextColorProperty, "Txt");
        subsStack.Children.Add(subsValue);
        totalsGrid.Children.Add(subsStack);

        var realizedStack = new VerticalStackLayout { Spacing = 2d };
        Grid.SetColumn(realizedStack, 1);
        var realizedHeader = new Label
        {
            Style = (Style)Resource("HpColumnHeader"),
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        realizedHeader.SetBinding(Label.TextProperty, Tr("social.portfolioRealized"));
        realizedStack.Children.Add(realizedHeader);
        var realizedValue = new Label
        {
            FontSize = 14d,
            FontAttributes = FontAttributes.Bold,
            FontFamily = "Courier",
            FlowDirection = FlowDirection.LeftToRight,
        };
        realizedValue.SetBinding(Label.TextProperty, "TotalRealizedStr");
        realizedValue.SetBinding(Label.TextColorProperty, "TotalRealizedColor");
        realizedStack.Children.Add(realizedValue);
        totalsGrid.Children.Add(realizedStack);

        var liveStack = new VerticalStackLayout { Spacing = 2d };
        Grid.SetColumn(liveStack, 2);
        var liveHeader = new Label { Style = (Style)Resource("HpColumnHeader") };
        liveHeader.SetBinding(Label.TextProperty, Tr("copy.mine.livePnl"));
        liveStack.Children.Add(liveHeader);
        var liveValue = new Label
        {
            FontSize = 14d,
            FontAttributes = FontAttributes.Bold,
            FontFamily = "Courier",
            FlowDirection = FlowDirection.LeftToRight,
        };
        liveValue.SetBinding(Label.TextProperty, "TotalLiveStr");
        liveValue.SetBinding(Label.TextColorProperty, "TotalLiveColor");
        liveStack.Children.Add(liveValue);
        totalsGrid.Children.Add(liveStack);
        iCopyStack.Children.Add(totalsGrid);

        var incompleteLabel = new Label { FontSize = 11d, LineBreakMode = LineBreakMode.WordWrap };
        incompleteLabel.SetBinding(Label.TextProperty, Tr("social.portfolioIncomplete"));
        incompleteLabel.SetBinding(VisualElement.IsVisibleProperty, "Incomplete");
        incompleteLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        iCopyStack.Children.Add(incompleteLabel);

        var iCopyList = new VerticalStackLayout { Spacing = 0d };
        iCopyList.SetBinding(BindableLayout.ItemsSourceProperty, "ICopy");
        BindableLayout.SetItemTemplate(iCopyList, new DataTemplate(CreateCopyRow));
        iCopyStack.Children.Add(iCopyList);

        iCopyCard.Content = iCopyStack;
        stack.Children.Add(iCopyCard);

        // Return per followed trader
        var returnCard = new Border { Style = (Style)Resource("HpCard") };
        returnCard.SetBinding(VisualElement.IsVisibleProperty, "HasReturnBars");
        var returnStack = new VerticalStackLayout { Spacing = 8d };
        var returnTitle = new Label
        {
            FontSize = 13d,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        returnTitle.SetBinding(Label.TextProperty, Tr("social.portfolioChartTitle"));
        returnTitle.SetDynamicResource(Label.TextColorProperty, "Txt");
        returnStack.Children.Add(returnTitle);
        var returnChart = new BarChart();
        returnChart.SetBinding(BarChart.ItemsSourceProperty, "ReturnPerMasterBars");
        returnChart.SetValue(BarChart.OrientationProperty, BarChartOrientation.Horizontal);
        returnChart.SetValue(BarChart.DivergingProperty, true);
        returnChart.SetBinding(VisualElement.HeightRequestProperty, "ReturnBarsHeight");
        returnStack.Children.Add(returnChart);
        returnCard.Content = returnStack;
        stack.Children.Add(returnCard);

        // Capital unknown notice
        var capitalCard = new Border { Style = (Style)Resource("HpCard") };
        capitalCard.SetBinding(VisualElement.IsVisibleProperty, "CapitalUnknown");
        var capitalLabel = new Label { FontSize = 12d, LineBreakMode = LineBreakMode.WordWrap };
        capitalLabel.SetBinding(Label.TextProperty, Tr("social.portfolioCapitalUnknown"));
        capitalLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        capitalCard.Content = capitalLabel;
        stack.Children.Add(capitalCard);

        // Who copies me
        var copyMeCard = new Border { Style = (Style)Resource("HpCard") };
        copyMeCard.SetBinding(VisualElement.IsVisibleProperty, "IsMaster");
        var copyMeStack = new VerticalStackLayout { Spacing = 10d };

        var copyMeTitle = new Label { FontSize = 14d, FontAttributes = FontAttributes.Bold };
        copyMeTitle.SetBinding(Label.TextProperty, Tr("social.copyMe"));
        copyMeTitle.SetDynamicResource(Label.TextColorProperty, "Txt");
        copyMeStack.Children.Add(copyMeTitle);

        var feeStateLabel = new Label { FontSize = 12d, LineBreakMode = LineBreakMode.WordWrap };
        feeStateLabel.SetBinding(Label.TextProperty, Tr("copy.fee.noState"));
        feeStateLabel.SetBinding(VisualElement.IsVisibleProperty, "FeesMissing");
        feeStateLabel.SetDynamicResource(Label.TextColorProperty, "Gold");
        copyMeStack.Children.Add(feeStateLabel);

        var followersNoneLabel = new Label { FontSize = 12d };
        followersNoneLabel.SetBinding(Label.TextProperty, Tr("copy.prof.followersNone"));
        followersNoneLabel.SetBinding(VisualElement.IsVisibleProperty, "CopyingMeEmpty");
        followersNoneLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        copyMeStack.Children.Add(followersNoneLabel);

        var privacyLabel = new Label { FontSize = 11d, LineBreakMode = LineBreakMode.WordWrap };
        privacyLabel.SetBinding(Label.TextProperty, Tr("social.folioPrivacy"));
        privacyLabel.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("FeesMissing", converter: (IValueConverter)Resource("InverseBool")));
        privacyLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        copyMeStack.Children.Add(privacyLabel);

        var copyingMeList = new VerticalStackLayout { Spacing = 0d };
        copyingMeList.SetBinding(BindableLayout.ItemsSourceProperty, "CopyingMe");
        BindableLayout.SetItemTemplate(copyingMeList, LoadDataTemplate());
        copyMeStack.Children.Add(copyingMeList);

        copyMeCard.Content = copyMeStack;
        stack.Children.Add(copyMeCard);

        // Profit per copier
        var followerCard = new Border { Style = (Style)Resource("HpCard") };
        followerCard.SetBinding(VisualElement.IsVisibleProperty, "HasFollowerBars");
        var followerStack = new VerticalStackLayout { Spacing = 8d };
        var followerTitle = new Label { FontSize = 13d, FontAttributes = FontAttributes.Bold };
        followerTitle.SetBinding(Label.TextProperty, Tr("social.portfolioCopiersChartTitle"));
        followerTitle.SetDynamicResource(Label.TextColorProperty, "Txt");
        followerStack.Children.Add(followerTitle);
        var followerNote = new Label { FontSize = 11d, LineBreakMode = LineBreakMode.WordWrap };
        followerNote.SetBinding(Label.TextProperty, Tr("social.portfolioCopiersNote"));
        followerNote.SetDynamicResource(Label.TextColorProperty, "Muted2");
        followerStack.Children.Add(followerNote);
        var followerChart = new BarChart();
        followerChart.SetBinding(BarChart.ItemsSourceProperty, "ProfitPerFollowerBars");
        followerChart.SetValue(BarChart.OrientationProperty, BarChartOrientation.Horizontal);
        followerChart.SetValue(BarChart.DivergingProperty, true);
        followerChart.SetBinding(VisualElement.HeightRequestProperty, "FollowerBarsHeight");
        followerStack.Children.Add(followerChart);
        followerCard.Content = followerStack;
        stack.Children.Add(followerCard);

        scroll.Content = stack;
        refresh.Content = scroll;
        Content = refresh;
    }

    /// <summary>The "I copy" row (SocialPortfolioCopyRow.xaml).</summary>
    static object CreateCopyRow() => new SocialPortfolioCopyRow();
}
