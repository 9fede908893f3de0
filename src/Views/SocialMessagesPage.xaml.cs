/*
 * Builds the direct-message thread page in code, binding every control to the supplied view model,
 * and reloads threads whenever the page appears.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class SocialMessagesPage : ContentPage
{
    private readonly DmThreadsViewModel _vm;

    public SocialMessagesPage(DmThreadsViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The task is discarded, so the page shows before the refresh finishes and any exception
        // from it is not observed here.
        _ = _vm.RefreshAsync();
    }

    private void InitializeComponent()
    {
        BindingBase Tr(string key) =>
            ((IMarkupExtension<BindingBase>)new TrExtension { Key = key }).ProvideValue(null!);

        object StaticResource(string key) =>
            Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

        SetBinding(Page.TitleProperty, Tr("dm.dockTitle"));
        Shell.SetNavBarIsVisible(this, false);
        SetDynamicResource(VisualElement.BackgroundColorProperty, "Bg");

        var mainGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            }
        };

        var topAppBar = new Grid { Padding = new Thickness(16, 14, 16, 10) };
        Grid.SetRow(topAppBar, 0);
        topAppBar.SetDynamicResource(VisualElement.BackgroundColorProperty, "Surface");

        var titleLabel = new Label
        {
            FontSize = 27,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = -0.3,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        titleLabel.SetBinding(Label.TextProperty, Tr("dm.dockTitle"));
        titleLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
        topAppBar.Children.Add(titleLabel);
        mainGrid.Children.Add(topAppBar);

        var privacySection = new VerticalStackLayout
        {
            Padding = new Thickness(16, 8, 16, 4),
            Spacing = 6
        };
        Grid.SetRow(privacySection, 1);
        privacySection.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Unavailable", converter: (IValueConverter)StaticResource("InverseBool")));
        privacySection.SetDynamicResource(VisualElement.BackgroundColorProperty, "Surface");

        var privacyLabel = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold
        };
        privacyLabel.SetBinding(Label.TextProperty, Tr("dm.privacy.label"));
        privacyLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
        privacySection.Children.Add(privacyLabel);

        var hintLabel = new Label
        {
            FontSize = 11,
            LineBreakMode = LineBreakMode.WordWrap
        };
        hintLabel.SetBinding(Label.TextProperty, Tr("dm.privacy.hint"));
        hintLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        privacySection.Children.Add(hintLabel);

        var segmentBorder = new Border
        {
            Stroke = Brush.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11) },
            Padding = new Thickness(3),
            HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Start
        };
        segmentBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "Surface2");

        var segmentGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 3
        };

        var everyoneTabBorder = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(9) },
            Padding = new Thickness(16, 0)
        };
        Grid.SetColumn(everyoneTabBorder, 0);
        everyoneTabBorder.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding("IsEveryone", converter: (IValueConverter)StaticResource("BoolToActiveBg")));
        var everyoneTap = new TapGestureRecognizer { CommandParameter = "everyone" };
        everyoneTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SetPolicyCommand"));
        everyoneTabBorder.GestureRecognizers.Add(everyoneTap);

        var everyoneTabLabel = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        everyoneTabLabel.SetBinding(Label.TextProperty, Tr("dm.privacy.everyone"));
        everyoneTabLabel.SetBinding(Label.TextColorProperty,
            new Binding("IsEveryone", converter: (IValueConverter)StaticResource("BoolToActiveFg")));
        everyoneTabBorder.Content = everyoneTabLabel;
        segmentGrid.Children.Add(everyoneTabBorder);

        var followersTabBorder = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(9) },
            Padding = new Thickness(16, 0)
        };
        Grid.SetColumn(followersTabBorder, 1);
        followersTabBorder.SetBinding(VisualElement.BackgroundColorProperty,
            new Binding("IsFollowers", converter: (IValueConverter)StaticResource("BoolToActiveBg")));
        var followersTap = new TapGestureRecognizer { CommandParameter = "followers" };
        followersTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SetPolicyCommand"));
        followersTabBorder.GestureRecognizers.Add(followersTap);

        var followersTabLabel = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        followersTabLabel.SetBinding(Label.TextProperty, Tr("dm.privacy.followers"));
        followersTabLabel.SetBinding(Label.TextColorProperty,
            new Binding("IsFollowers", converter: (IValueConverter)StaticResource("BoolToActiveFg")));
        followersTabBorder.Content = followersTabLabel;
        segmentGrid.Children.Add(followersTabBorder);

        segmentBorder.Content = segmentGrid;
        privacySection.Children.Add(segmentBorder);

        var privacyStatusLabel = new Label { FontSize = 11 };
        privacyStatusLabel.SetBinding(Label.TextProperty, new Binding("PolicyStatus"));
        privacyStatusLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasPolicyStatus"));
        privacyStatusLabel.SetDynamicResource(Label.TextColorProperty, "Up");
        privacySection.Children.Add(privacyStatusLabel);
        mainGrid.Children.Add(privacySection);

        var searchSection = new Grid { Padding = new Thickness(12, 8, 12, 4) };
        Grid.SetRow(searchSection, 2);
        searchSection.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Unavailable", converter: (IValueConverter)StaticResource("InverseBool")));

        var searchEntry = new Entry
        {
            Style = (Style)StaticResource("HpEntry"),
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };
        searchEntry.SetBinding(Entry.PlaceholderProperty, Tr("dm.searchPlaceholder"));
        searchEntry.SetBinding(Entry.TextProperty, new Binding("Search"));
        searchSection.Children.Add(searchEntry);
        mainGrid.Children.Add(searchSection);

        var chatList = new RefreshView();
        Grid.SetRow(chatList, 3);
        chatList.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("Unavailable", converter: (IValueConverter)StaticResource("InverseBool")));
        chatList.SetBinding(RefreshView.CommandProperty, new Binding("RefreshCommand"));
        chatList.SetBinding(RefreshView.IsRefreshingProperty, new Binding("IsLoading"));

        var threadListView = new CollectionView();
        threadListView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Threads"));
        threadListView.SetDynamicResource(VisualElement.BackgroundColorProperty, "Bg");
        threadListView.ItemTemplate = new DataTemplate(() =>
        {
            var threadCardBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb("#FFFFFF")),
                Stroke = new SolidColorBrush(Color.FromArgb("#E9E9EA")),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(11) },
                Padding = new Thickness(12),
                Margin = new Thickness(16, 5)
            };

            var tapThread = new TapGestureRecognizer();
            tapThread.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenThreadCommand",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
            tapThread.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            threadCardBorder.GestureRecognizers.Add(tapThread);

            var outerGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
            };

            var initialsLabel = new Label
            {
                BackgroundColor = Color.FromArgb("#1565C0"),
                TextColor = Color.FromArgb("#ffffff"),
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HeightRequest = 44,
                WidthRequest = 44,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            initialsLabel.SetBinding(Label.TextProperty, new Binding("AvatarText"));
            Grid.SetRowSpan(initialsLabel, 2);

            var centerStack = new VerticalStackLayout
            {
                Spacing = 5,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(12, 0)
            };
            Grid.SetColumn(centerStack, 1);

            var nameLabel = new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("PeerName"));
            nameLabel.SetDynamicResource(Label.TextColorProperty, "Txt");
            centerStack.Children.Add(nameLabel);

            var previewLabel = new Label
            {
                FontSize = 12,
                MaximumHeightRequest = 17,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            previewLabel.SetBinding(Label.TextProperty, new Binding("Preview"));
            previewLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
            centerStack.Children.Add(previewLabel);

            outerGrid.Children.Add(initialsLabel);
            outerGrid.Children.Add(centerStack);

            var dateLabel = new Label
            {
                FontSize = 10,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.End
            };
            dateLabel.SetBinding(Label.TextProperty, new Binding("TimeStr"));
            dateLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
            Grid.SetRowSpan(dateLabel, 2);
            Grid.SetColumn(dateLabel, 2);
            outerGrid.Children.Add(dateLabel);

            threadCardBorder.Content = outerGrid;
            return threadCardBorder;
        });

        var emptyContent = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(24, 60, 24, 0),
            Spacing = 8
        };

        var emptyTitle = new Label
        {
            FontSize = 15,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        emptyTitle.SetBinding(Label.TextProperty, Tr("dm.threadsEmpty"));
        emptyTitle.SetBinding(VisualElement.IsVisibleProperty, new Binding("Empty"));
        emptyTitle.SetDynamicResource(Label.TextColorProperty, "Muted2");
        emptyContent.Children.Add(emptyTitle);

        var emptySub = new Label
        {
            FontSize = 12,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        emptySub.SetBinding(Label.TextProperty, Tr("dm.threadsEmptyHint"));
        emptySub.SetBinding(VisualElement.IsVisibleProperty, new Binding("Empty"));
        emptySub.SetDynamicResource(Label.TextColorProperty, "Muted2");
        emptyContent.Children.Add(emptySub);

        var noMatchLabel = new Label
        {
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        noMatchLabel.SetBinding(Label.TextProperty, new Binding("NoMatchStr"));
        noMatchLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("EmptyFiltered"));
        noMatchLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        emptyContent.Children.Add(noMatchLabel);

        threadListView.EmptyView = emptyContent;
        chatList.Content = threadListView;
        mainGrid.Children.Add(chatList);

        var unavailableView = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 8,
            Padding = new Thickness(24)
        };
        Grid.SetRow(unavailableView, 3);
        unavailableView.SetBinding(VisualElement.IsVisibleProperty, new Binding("Unavailable"));
        unavailableView.SetDynamicResource(VisualElement.BackgroundColorProperty, "Bg");

        var errorLabel = new Label
        {
            FontSize = 15,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        errorLabel.SetBinding(Label.TextProperty, Tr("dm.unavailable"));
        errorLabel.SetDynamicResource(Label.TextColorProperty, "Muted2");
        unavailableView.Children.Add(errorLabel);
        mainGrid.Children.Add(unavailableView);

        Content = mainGrid;
    }
}
