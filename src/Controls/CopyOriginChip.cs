/*
 * Shows a small tappable chip naming the copy-trade origin of a nonzero Ticket, and hides it when
 * no origin resolves. Resolve runs when Ticket changes and when the view loads. It first applies
 * whatever CopyProvenance already holds, then awaits EnsureAsync and applies again if Ticket is
 * unchanged. Tapping navigates to the copyorigin route with the ticket.
 */
using DorlaZo.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;

namespace DorlaZo.Mobile.Controls;

/// <summary>
/// 跟单持仓卡上的「跟单来源」chip：解析到来源时显示「⇄ 来源名 #主单号」(无主单号时只显来源名)，
/// 解析不到则隐藏不占位。点击走 Shell 相对路由进「跟单来源」页。
/// </summary>
public sealed class CopyOriginChip : ContentView
{
    /// <summary>
    /// The default of 0 keeps the chip hidden; each change triggers Resolve.
    /// </summary>
    public static readonly BindableProperty TicketProperty = BindableProperty.Create(nameof(Ticket), typeof(int),
        typeof(CopyOriginChip), 0, BindingMode.OneWay,
        propertyChanged: (b, _, _) => ((CopyOriginChip)b).Resolve());

    public int Ticket
    {
        get => (int)GetValue(TicketProperty);
        set => SetValue(TicketProperty, value);
    }

    private readonly Label _label;
    private readonly Border _chip;

    public CopyOriginChip()
    {
        _label = new Label
        {
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        _label.SetDynamicResource(Label.TextColorProperty, "Accent");
        _chip = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 9 },
            Padding = new Thickness(7, 2),
            HorizontalOptions = LayoutOptions.Start,
            Content = _label
        };
        _chip.SetDynamicResource(VisualElement.BackgroundColorProperty, "AccentDim");
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnTapped;
        _chip.GestureRecognizers.Add(tap);
        Content = _chip;
        // The chip starts hidden until Apply finds an origin.
        IsVisible = false;
        // 加载后解析一次
        Loaded += (_, _) => Resolve();
    }

    private async void OnTapped(object? sender, EventArgs e)
    {
        // 带票号参数进入「跟单来源」页
        try { await Shell.Current.GoToAsync($"copyorigin?ticket={Ticket}"); } catch { }
    }

    private async void Resolve()
    {
        var ticket = Ticket;
        if (ticket == 0) { IsVisible = false; return; }
        // Without an ApiService from the app's service container, the chip stays hidden.
        if (Application.Current?.Handler?.MauiContext?.Services.GetService<ApiService>() is not { } api)
        {
            IsVisible = false;
            return;
        }
        Apply(ticket); // 先按已有来源即时显示
        try
        {
            await CopyProvenance.EnsureAsync(api); // 确保来源数据已加载后再解析一次
            // Rechecking Ticket after the await keeps a late result for an earlier ticket from
            // overwriting the chip after it has been rebound.
            if (Ticket == ticket) Apply(ticket);
        }
        catch { /* 加载失败：保持现状 */ }
    }

    private void Apply(long ticket)
    {
        var origin = CopyProvenance.OriginOf(ticket);
        if (origin is null) { IsVisible = false; return; }
        var name = CopyProvenance.LabelOf(origin);
        // Gives text such as "⇄ name #123", or just "⇄ name" when MasterTicket is null.
        _label.Text = $"⇄ {name}{(origin.MasterTicket is { } m ? $" #{m}" : "")}";
        SemanticProperties.SetDescription(_chip, Loc.T("copy.origin.chipTitle", ("name", name)));
        IsVisible = true;
    }
}
