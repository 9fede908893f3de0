/*
 * Subscribes the page to two SignalR events: copy signals go to OnSignalReceived, and trade
 * reports are sent back to the main thread for OnTradeReportReceived, with the handles kept in
 * _subscription and _subReport.
 */
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(LoginParam), "login")]
public partial class CopyMasterPage : ContentPage
{
    public CopyMasterPage()
    {
        InitializeComponent();
        // Subscribing is queued on the main thread, so it runs after the constructor returns.
        RegisterSignalREvents();
    }

    private void RegisterSignalREvents()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var service = GetSignalRService();
                // With no service or an exception, the page stays unsubscribed.
                if (service != null)
                {
                    // 订阅信号事件
                    _subscription = service.Subscribe("copy_signal_received", OnSignalReceived);
                    // 订阅交易回报事件（B端成交后立即通知A端更新统计）
                    _subReport = service.Subscribe("trade_report_received", d => MainThread.BeginInvokeOnMainThread(OnTradeReportReceived));
                }
            }
            catch (Exception)
            {
                // SignalR 尚未初始化，静默忽略
            }
        });
    }
}
