/*
 * Builds the support tickets page entirely in code and binds every piece by property name to the
 * view model given as BindingContext, so the page keeps no state of its own. A pull-to-refresh
 * scroll area holds two stat labels, a Tickets/FAQs switch, an FAQ list and a ticket section with
 * category and priority pickers. Each selectable chip starts in the inactive look. Data triggers
 * switch it to the active look while a boolean flag on the view model is true. Tapping a chip runs
 * a bound command with a fixed string parameter.
 */
using DorlaZo.Mobile.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace DorlaZo.Mobile.Views;

public partial class TicketsTab : ContentPage
{
    /// <summary>
    /// Only the triggers apply the active colours; chips, labels and headings use the inactive ones
    /// as their defaults.
    /// </summary>
    private static readonly Color ActiveBackground = Color.FromArgb("#2563EB");
    private static readonly Color InactiveBackground = Color.FromArgb("#1F2937");
    private static readonly Color ActiveText = Colors.White;
    private static readonly Color InactiveText = Color.FromArgb("#9CA3AF");

    /// <summary>
    /// The layout is built first and the view model attached afterwards; the BindingContext set
    /// here flows down to the children, so the name-based bindings below resolve against it.
    /// </summary>
    public TicketsTab(TicketsViewModel viewModel)
    {
        Content = BuildLayout();
        BindingContext = viewModel;
    }

    /// <summary>The page is built in code; this stands in for the XAML loader.</summary>
    private void InitializeComponent() => Content = BuildLayout();

    private View BuildLayout()
    {
        var openLabel = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold };
        openLabel.SetBinding(Label.TextProperty, nameof(TicketsViewModel.OpenCountStr));

        var avgLabel = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold };
        avgLabel.SetBinding(Label.TextProperty, nameof(TicketsViewModel.AvgResponseStr));

        var statsRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        // Grid.Add takes column before row, so the two labels sit side by side in one row.
        statsRow.Add(openLabel, 0, 0);
        statsRow.Add(avgLabel, 1, 0);

        // Tickets / FAQs switch
        var tabRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        // Both chips run the same SelectTabCommand, told apart only by the parameter "tickets" or
        // "faqs". They pass false for withStroke, so selection changes only their background and
        // text colour.
        tabRow.Add(CreateChip("Tickets", nameof(TicketsViewModel.IsTicketsTab), nameof(TicketsViewModel.SelectTabCommand), "tickets", false), 0, 0);
        tabRow.Add(CreateChip("FAQs", nameof(TicketsViewModel.IsFaqsTab), nameof(TicketsViewModel.SelectTabCommand), "faqs", false), 1, 0);

        // FAQ section
        var faqList = new CollectionView { SelectionMode = SelectionMode.None, ItemTemplate = CreateFaqRowTemplate() };
        faqList.SetBinding(ItemsView.ItemsSourceProperty, nameof(TicketsViewModel.Faqs));

        var faqSection = new VerticalStackLayout { Spacing = 8, Children = { faqList } };
        // The FAQ section shows only while IsFaqsTab is true. The ticket section further down is
        // tied to IsTicketsTab instead.
        faqSection.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.IsFaqsTab));

        // Category picker
        var categoryGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        // Six chips fill the 3-by-2 grid row by row, for example Trading at column 0, row 1. Each
        // parameter string matches its label text.
        categoryGrid.Add(CreateChip("Funding", nameof(TicketsViewModel.IsCatFunding), nameof(TicketsViewModel.SelectCategoryCommand), "Funding", true), 0, 0);
        categoryGrid.Add(CreateChip("Technical", nameof(TicketsViewModel.IsCatTechnical), nameof(TicketsViewModel.SelectCategoryCommand), "Technical", true), 1, 0);
        categoryGrid.Add(CreateChip("Account", nameof(TicketsViewModel.IsCatAccount), nameof(TicketsViewModel.SelectCategoryCommand), "Account", true), 2, 0);
        categoryGrid.Add(CreateChip("Trading", nameof(TicketsViewModel.IsCatTrading), nameof(TicketsViewModel.SelectCategoryCommand), "Trading", true), 0, 1);
        categoryGrid.Add(CreateChip("Verification", nameof(TicketsViewModel.IsCatVerification), nameof(TicketsViewModel.SelectCategoryCommand), "Verification", true), 1, 1);
        categoryGrid.Add(CreateChip("Other", nameof(TicketsViewModel.IsCatOther), nameof(TicketsViewModel.SelectCategoryCommand), "Other", true), 2, 1);

        // Priority picker
        var priorityGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        // The priority chips follow the category pattern with SelectPriorityCommand, and each
        // lights up on its own IsPrio flag.
        priorityGrid.Add(CreateChip("Low", nameof(TicketsViewModel.IsPrioLow), nameof(TicketsViewModel.SelectPriorityCommand), "Low", true), 0, 0);
        priorityGrid.Add(CreateChip("Medium", nameof(TicketsViewModel.IsPrioMedium), nameof(TicketsViewModel.SelectPriorityCommand), "Medium", true), 1, 0);
        priorityGrid.Add(CreateChip("High", nameof(TicketsViewModel.IsPrioHigh), nameof(TicketsViewModel.SelectPriorityCommand), "High", true), 2, 0);

        var ticketsSection = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                new Label { Text = "Category", TextColor = InactiveText },
                categoryGrid,
                new Label { Text = "Priority", TextColor = InactiveText },
                priorityGrid,
                BuildNewTicketForm(),
                BuildTicketList()
            }
        };
        ticketsSection.SetBinding(VisualElement.IsVisibleProperty, nameof(TicketsViewModel.IsTicketsTab));

        var refresh = new RefreshView
        {
            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = new Thickness(16),
                    Spacing = 16,
                    Children = { statsRow, tabRow, faqSection, ticketsSection }
                }
            }
        };
        // Pulling down runs LoadCommand. The spinner follows IsLoading, so it stays visible until
        // the view model clears that flag.
        refresh.SetBinding(RefreshView.CommandProperty, nameof(TicketsViewModel.LoadCommand));
        refresh.SetBinding(RefreshView.IsRefreshingProperty, nameof(TicketsViewModel.IsLoading));

        return refresh;
    }

    /// <summary>
    /// Returns a rounded Border around a centred label. flagPath names the boolean that marks it
    /// active, commandPath the command a tap runs, and parameter the value handed to it. The stroke
    /// starts in the background colour, so no outline shows until withStroke adds a white one for
    /// the active state.
    /// </summary>
    private static Border CreateChip(string text, string flagPath, string commandPath, string parameter, bool withStroke)
    {
        var label = new Label
        {
            Text = text,
            TextColor = InactiveText,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        var chip = new Border
        {
            BackgroundColor = InactiveBackground,
            Stroke = new SolidColorBrush(InactiveBackground),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(12, 8),
            Content = label
        };
        chip.Triggers.Add(CreateFlagTrigger(typeof(Border), flagPath, VisualElement.BackgroundColorProperty, ActiveBackground));

        // The parameter is fixed per chip, while the command is bound by path so it resolves
        // against the inherited view model.
        var tap = new TapGestureRecognizer { CommandParameter = parameter };
        tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
        chip.GestureRecognizers.Add(tap);

        if (withStroke)
            chip.Triggers.Add(CreateFlagTrigger(typeof(Border), flagPath, Border.StrokeProperty, new SolidColorBrush(ActiveText)));

        // The label needs its own trigger because the Border's triggers set only properties of the
        // Border.
        label.Triggers.Add(CreateFlagTrigger(typeof(Label), flagPath, Label.TextColorProperty, ActiveText));

        return chip;
    }

    /// <summary>
    /// The trigger fires only while the bound value equals true, so false or null leaves the chip
    /// inactive. When the flag drops back, the setter is undone and the property returns to the
    /// value set in code.
    /// </summary>
    private static DataTrigger CreateFlagTrigger(Type targetType, string flagPath, BindableProperty property, object value)
    {
        var trigger = new DataTrigger(targetType)
        {
            Binding = new Binding(flagPath),
            Value = true
        };
        trigger.Setters.Add(new Setter { Property = property, Value = value });
        return trigger;
    }
}
