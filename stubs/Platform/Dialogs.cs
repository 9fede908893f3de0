// Stand-in for the phone platform (Android) that MAUI runs on here; not a real device.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace DorlaZo.StandIn.Platform;

public enum DialogKind { Alert, ActionSheet, Prompt }

/// <summary>One dialog the app showed, and how it was answered (Answer: "true"/"false", a button, a text or null).</summary>
public sealed record DialogRecord(DialogKind Kind, string? Title, string? Message, IReadOnlyList<string> Buttons,
    string? PageType, string? Answer)
{
    public override string ToString() =>
        $"[{Kind}] {Title} | {Message} | {string.Join(" / ", Buttons)} -> {Answer ?? "(none)"}";
}

/// <summary>Answers the app's dialogs (MAUI's keyed "DisplayAlert/ActionSheet/Prompt" delegates).</summary>
static class DialogAnswers
{
    internal const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    internal const string SheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
    internal const string PromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

    static async Task<object?> Next(DialogKind kind, string? title, string? message, IEnumerable<string?> buttons)
    {
        if (PhonePlatform.Answers.TryDequeue(out var a)) return a;
        var ask = PhonePlatform.Ask;
        return ask == null ? null : await ask(kind, title, message, buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => b!).ToList());
    }

    static void Record(DialogKind kind, Page page, string? title, string? message, IEnumerable<string?> buttons, string? answer)
    {
        var r = new DialogRecord(kind, title, message, buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => b!).ToList(),
            page.GetType().Name, answer);
        lock (PhonePlatform.Dialogs) PhonePlatform.Dialogs.Add(r);
        PhonePlatform.RaiseDialogShown(r);
    }

    internal static async Task<bool> Alert(Page page, AlertArguments a)
    {
        var ans = await Next(DialogKind.Alert, a.Title, a.Message, new[] { a.Accept, a.Cancel });
        bool result = ans switch
        {
            bool b => b,
            string s => s == a.Accept || bool.TryParse(s, out var p) && p,
            // No answer queued: a one-button alert is just acknowledged; a question is cancelled.
            _ => false,
        };
        Record(DialogKind.Alert, page, a.Title, a.Message, new[] { a.Accept, a.Cancel }, result ? "true" : "false");
        return result;
    }

    /// <summary>
    /// When nothing is queued and Ask is unset, the cancel text comes back at once, whereas a
    /// phone's sheet waits for a tap; an integer answer indexes only the plain buttons, never the
    /// destruction or cancel button.
    /// </summary>
    internal static async Task<string> ActionSheet(Page page, ActionSheetArguments a)
    {
        var buttons = (a.Buttons ?? Enumerable.Empty<string>()).Prepend(a.Destruction).Append(a.Cancel);
        var ans = await Next(DialogKind.ActionSheet, a.Title, null, buttons);
        string? result = ans switch
        {
            string s => s,
            int i when a.Buttons != null && i >= 0 && i < a.Buttons.Count() => a.Buttons.ElementAt(i),
            _ => a.Cancel,
        };
        Record(DialogKind.ActionSheet, page, a.Title, null, buttons, result);
        return result!;
    }

    /// <summary>
    /// With no answer this returns null at once, the value MAUI gives for a cancelled prompt; a
    /// text answer is returned as given, not cut to the prompt's MaxLength as typing on a phone
    /// would be.
    /// </summary>
    internal static async Task<string> Prompt(Page page, PromptArguments a)
    {
        var ans = await Next(DialogKind.Prompt, a.Title, a.Message, new[] { a.Accept, a.Cancel });
        string? result = ans switch { null => null, string s => s, var o => o.ToString() };
        Record(DialogKind.Prompt, page, a.Title, a.Message, new[] { a.Accept, a.Cancel }, result);
        return result!;
    }
}

/// <summary>The app's services plus the dialog delegates MAUI looks up by key.</summary>
sealed class PlatformServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
{
    public IServiceProvider Inner => inner;

    public object? GetService(Type serviceType) =>
        serviceType == typeof(IServiceProvider) || serviceType == typeof(IKeyedServiceProvider) ? this : inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey)
    {
        if (serviceKey is string key)
        {
            if (key == DialogAnswers.AlertKey && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>))
                return new Func<Page, AlertArguments, Task<bool>>(DialogAnswers.Alert);
            if (key == DialogAnswers.SheetKey && serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>))
                return new Func<Page, ActionSheetArguments, Task<string>>(DialogAnswers.ActionSheet);
            if (key == DialogAnswers.PromptKey && serviceType == typeof(Func<Page, PromptArguments, Task<string>>))
                return new Func<Page, PromptArguments, Task<string>>(DialogAnswers.Prompt);
        }
        return inner is IKeyedServiceProvider k ? k.GetKeyedService(serviceType, serviceKey) : null;
    }

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No keyed service {serviceType} '{serviceKey}'.");
}
