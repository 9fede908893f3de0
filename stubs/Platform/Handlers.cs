// Stand-in for the phone platform (Android) that MAUI runs on here; not a real device.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace DorlaZo.StandIn.Platform;

/// <summary>MauiContext of the stand-in platform: the app's services (plus the dialog delegates).</summary>
sealed class StandInContext(IServiceProvider services) : IMauiContext
{
    public IServiceProvider Services { get; } = services;
    public IMauiHandlersFactory Handlers => Services.GetRequiredService<IMauiHandlersFactory>();
}

/// <summary>
/// A handler with no native view behind it. It is what makes an element count as "on screen" for MAUI:
/// it gives the element a MauiContext (so Shell builds pages through DI) and IsPlatformEnabled (so dialogs
/// and modal navigation proceed). Stack navigation requests complete at once; scripts run to no result.
/// </summary>
public sealed class StandInHandler : IViewHandler
{
    internal StandInHandler(IMauiContext context) => MauiContext = context;

    public object? PlatformView { get; } = new();
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public IMauiContext? MauiContext { get; private set; }
    public bool HasContainer { get; set; }
    public object? ContainerView => null;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }

    public void Invoke(string command, object? args = null)
    {
        if (command == "RequestNavigation" && VirtualView is IStackNavigation nav && args is NavigationRequest req)
            nav.NavigationFinished(req.NavigationStack);
        // A web view with no script engine behind it: a script runs to no result.
        else if (args is EvaluateJavaScriptAsyncRequest script)
            script.SetResult(null);
    }

    public void DisconnectHandler() => VirtualView = null;

    public Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
        new(double.IsInfinity(widthConstraint) ? 0 : widthConstraint, double.IsInfinity(heightConstraint) ? 0 : heightConstraint);

    public void PlatformArrange(Rect frame) { }
}
