#if ANDROID
using Android.Webkit;
#endif
using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Views;
using Plugin.LocalNotification;

namespace DorlaZo.Mobile;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.UseLocalNotification() // native local notifications
			.ConfigureFonts(fonts =>
			{
				// Views refer to fonts by the alias in the second argument. Renaming an alias
				// breaks every FontFamily that uses it, and the file must ship with the app's
				// fonts.
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
				fonts.AddFont("InstrumentSans-Regular.ttf", "InstrumentSansRegular");
				fonts.AddFont("InstrumentSans-Medium.ttf", "InstrumentSansMedium");
				fonts.AddFont("InstrumentSans-SemiBold.ttf", "InstrumentSansSemiBold");
				fonts.AddFont("InstrumentSans-Bold.ttf", "InstrumentSansBold");
			});

#if ANDROID
		// Let the Android WebView load the local chart page: file access,
		// DOM storage and JavaScript are enabled, while access from file
		// URLs to other files or origins stays disabled.
		WebViewHandler.Mapper.AppendToMapping("ChartLocalPage", (handler, _) =>
		{
			// The mapping is appended to the global WebView mapper, so these settings apply to
			// every WebView in the app, not only the chart page.
			var settings = handler.PlatformView.Settings;
			settings.AllowFileAccess = true;
			// File pages can still load their own resources, but scripts in them cannot read other
			// local files or reach other origins.
			settings.AllowFileAccessFromFileURLs = false;
			settings.AllowUniversalAccessFromFileURLs = false;
			settings.DomStorageEnabled = true;
			settings.JavaScriptEnabled = true;
		});
#endif

		// Services
		builder.Services.AddSingleton<IChartSnapshotService, ChartSnapshotService>();
		// Singleton services live for the whole app, so connection, license and inbox state is
		// shared by every page that injects them.
		builder.Services.AddSingleton<ApiService>();
		// Hub license wrapper. Singleton so its state is shared across
		// all views/tabs.
		builder.Services.AddSingleton<HubLicenseService>();
		builder.Services.AddSingleton<SignalRService>();
		builder.Services.AddSingleton<BiometricService>();
		builder.Services.AddSingleton<NotificationService>();
		builder.Services.AddSingleton<TradeAlerts>();
		// Notification inbox. Singleton so its state is shared between
		// the pages that use it.
		builder.Services.AddSingleton<NotificationInbox>();

		// View Models
		builder.Services.AddSingleton<LoginViewModel>();
		// Singleton view models keep their data between visits. A singleton that injects a
		// transient still holds that one instance for its lifetime.
		builder.Services.AddSingleton<DashboardViewModel>();
		builder.Services.AddSingleton<NewsViewModel>();
		builder.Services.AddSingleton<AlertsViewModel>();
		builder.Services.AddSingleton<FundsViewModel>();
		// Transient view models are created each time they are resolved, so every chart, order or
		// detail screen starts with fresh state.
		builder.Services.AddTransient<ChartViewModel>();
		builder.Services.AddTransient<OrderEntryViewModel>();
		builder.Services.AddTransient<ModifyOrderViewModel>();
		builder.Services.AddTransient<ClosePositionViewModel>();
		// SettingsViewModel is transient so each visit to Settings gets
		// a fresh instance with a clean loading state.
		builder.Services.AddTransient<SettingsViewModel>();
		builder.Services.AddTransient<ExploreViewModel>();
		builder.Services.AddTransient<MoreViewModel>();
		builder.Services.AddSingleton<HistoryViewModel>();
		builder.Services.AddTransient<OrdersViewModel>();
		builder.Services.AddSingleton<HubViewModel>();
		builder.Services.AddTransient<AnalysisViewModel>();
		builder.Services.AddSingleton<TicketsViewModel>();
		builder.Services.AddTransient<TicketDetailViewModel>();
		builder.Services.AddTransient<DepthViewModel>();
		builder.Services.AddSingleton<CopyViewModel>();
		builder.Services.AddTransient<CopyMasterViewModel>();
		builder.Services.AddSingleton<SocialViewModel>();
		builder.Services.AddTransient<SocialProfileViewModel>();
		builder.Services.AddTransient<SocialCommentsViewModel>();
		builder.Services.AddTransient<SocialComposeViewModel>();
		builder.Services.AddSingleton<DmThreadsViewModel>();
		builder.Services.AddTransient<DmConversationViewModel>();
		builder.Services.AddTransient<SocialStatsViewModel>();
		builder.Services.AddTransient<SocialPortfolioViewModel>();
		builder.Services.AddTransient<CopyOriginViewModel>();

		// Pages
		builder.Services.AddTransient<LoginPage>();
		// The dashboard is a singleton, so it and everything it injects are built once and kept
		// for the app's lifetime. Transient dependencies it injects are not recreated on later
		// visits.
		builder.Services.AddSingleton<DashboardPage>();
		builder.Services.AddTransient<QuotesTab>();
		builder.Services.AddTransient<TradesTab>();
		builder.Services.AddTransient<AccountTab>();
		builder.Services.AddTransient<NewsTab>();
		builder.Services.AddTransient<AlertsTab>();
		builder.Services.AddTransient<FundsTab>();
		builder.Services.AddTransient<ChartPage>();
		builder.Services.AddTransient<OrderEntryPage>();
		builder.Services.AddTransient<ModifyOrderPage>();
		builder.Services.AddTransient<ClosePositionPage>();
		builder.Services.AddTransient<AddSymbolPage>();
		builder.Services.AddTransient<SettingsPage>();

		// Wallet / Saphyte service wrapper
		builder.Services.AddSingleton<SaphyteService>();

		// Full-screen Register page. Transient so a fresh instance is
		// built per visit with clean input and spinner state.
		builder.Services.AddTransient<RegisterViewModel>();
		// The page receives its view model through constructor injection, so both must be
		// registered. Resolving an unregistered type fails at runtime, not at build.
		builder.Services.AddTransient<RegisterPage>();

		// Explore tab and grouped overflow menu. Transient so each visit
		// builds a fresh page.
		builder.Services.AddTransient<ExploreTab>();
		builder.Services.AddTransient<MoreTab>();
		builder.Services.AddTransient<HistoryTab>();
		builder.Services.AddTransient<HubTab>();
		builder.Services.AddTransient<OrdersTab>();
		builder.Services.AddTransient<AnalysisPage>();
		builder.Services.AddTransient<TicketsTab>();
		builder.Services.AddTransient<TicketDetailPage>();
		builder.Services.AddTransient<DepthPage>();
		builder.Services.AddTransient<CopyTab>();
		builder.Services.AddTransient<CopyMasterPage>();
		builder.Services.AddTransient<SocialTab>();
		builder.Services.AddTransient<SocialProfilePage>();
		builder.Services.AddTransient<SocialCommentsPage>();
		// Full-screen image viewer.
		builder.Services.AddTransient<SocialImagePage>();
		builder.Services.AddTransient<SocialComposePage>();
		builder.Services.AddTransient<SocialMessagesPage>();
		builder.Services.AddTransient<DmConversationPage>();
		builder.Services.AddTransient<SocialStatsPage>();
		builder.Services.AddTransient<SocialPortfolioPage>();
		builder.Services.AddTransient<CopyOriginPage>();

		// All registrations and mapper changes must be made before this call. Once the app is
		// built, the service collection can no longer be changed.
		return builder.Build();
	}
}
