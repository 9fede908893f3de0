// The host: it does the phone's part for the app here. It installs the phone platform stand-in,
// starts the app through MauiProgram.CreateMauiApp(), then reads commands from its input and
// prints the current screen as text after each one. Dialogs are printed and answered from the
// next input line.
using DorlaZo.StandIn.Platform;
using Microsoft.Maui.Controls;

// The data folder comes from DORLAZO_PHONE_DATA when it is set, and otherwise from a phone-data
// folder beside the executable. Install runs before Start because Start brings up the app that
// CreateMauiApp builds.
var dataDir = Environment.GetEnvironmentVariable("DORLAZO_PHONE_DATA") ?? Path.Combine(AppContext.BaseDirectory, "phone-data");
PhonePlatform.Install(dataDir);
PhonePlatform.Start(DorlaZo.Mobile.MauiProgram.CreateMauiApp());

// While this holds a source, the read loop takes the next input line as the dialog's answer
// instead of as a command. It is null when no dialog is waiting.
TaskCompletionSource<string>? pending = null;
PhonePlatform.Ask = async (kind, title, message, buttons) =>
{
    Console.WriteLine($"** {kind}: {title} {message}".TrimEnd());
    Console.WriteLine("** answer with one of: " + string.Join(" | ", buttons));
    // RunContinuationsAsynchronously stops SetResult in the read loop from running the app's
    // dialog code inline before the loop moves on.
    pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    var line = await pending.Task;
    // An alert returns true only when the answer matches the first button, ignoring case. With
    // buttons OK | Cancel, "ok" gives true, and "cancel" or anything else gives false. Every other
    // dialog kind returns the typed line itself.
    return kind == DialogKind.Alert ? buttons.Count > 0 && string.Equals(line, buttons[0], StringComparison.OrdinalIgnoreCase) : line;
};

// These are the numbered controls of the most recently printed screen. tap N and type N index into
// it starting from 1, so the numbers refer to the list last shown.
var actions = new List<Element>();
await ShowAsync();
Console.WriteLine("Commands: tap N | type N TEXT | go ROUTE | back | sleep | resume | quit");

while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    if (pending is { } dialog)
    {
        // Pending is cleared before SetResult. A new dialog opened by the resumed code then sets
        // its own source, and this line does not wipe it.
        pending = null;
        dialog.SetResult(line);
        await ShowAsync();
        continue;
    }
    // The split makes at most three parts, so for type 2 hello world the text stays "hello world".
    // Runs of spaces between the leading words are skipped.
    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    try
    {
        switch (parts[0])
        {
            case "quit": await PhonePlatform.Stop(); return;
            case "sleep": await PhonePlatform.Sleep(); break;
            case "resume": await PhonePlatform.Resume(); break;
            case "back": await PhonePlatform.OnUi(() => { PhonePlatform.Window?.Page?.SendBackButtonPressed(); }); break;
            // Navigation, like tap below, is started without being awaited, so a dialog it raises
            // does not stall the loop. The route is rebuilt from the remaining parts, so a route
            // with spaces survives the split.
            case "go" when parts.Length > 1:
                // A page covering the app (the licence notice) keeps the route underneath from showing.
                if (PhonePlatform.CurrentPage is { } top && top.Navigation.ModalStack.Contains(top))
                    Console.WriteLine("** a page covers the app");
                else
                    _ = PhonePlatform.OnUi(() => Shell.Current.GoToAsync(parts[1] + (parts.Length > 2 ? " " + parts[2] : "")));
                break;
            // A missing, non-numeric or out-of-range N fails the guard and falls to default as an
            // unknown command.
            case "tap" when parts.Length > 1 && int.TryParse(parts[1], out var n) && n >= 1 && n <= actions.Count:
                _ = PhonePlatform.OnUi(() => Tap(actions[n - 1]));
                break;
            case "type" when parts.Length > 1 && int.TryParse(parts[1], out var t) && t >= 1 && t <= actions.Count:
                var text = parts.Length > 2 ? parts[2] : "";
                // Typing is awaited, unlike tap and go, so the new text is in place before the
                // screen is printed.
                await PhonePlatform.OnUi(() => Type(actions[t - 1], text));
                break;
            default: Console.WriteLine("** unknown command"); break;
        }
    }
    catch (Exception ex) { Console.WriteLine("** " + ex.GetBaseException().Message); }
    // The screen is printed after every command, errors included, so the action numbers match what
    // is shown again.
    await ShowAsync();
}

async Task ShowAsync()
{
    // The pause and IdleAsync give pushed pages and bindings time to settle. If a dialog opened in
    // the meantime, it has already printed itself, so the screen and the action list are left
    // unchanged.
    await Task.Delay(300);
    await PhonePlatform.IdleAsync();
    if (pending != null) return;
    // A top page that sits in its own modal stack covers the app, so it is printed alone.
    // Otherwise the window's whole page tree is printed.
    var root = PhonePlatform.CurrentPage is { } top && top.Navigation.ModalStack.Contains(top) ? (Element)top : PhonePlatform.Window!.Page!;
    Console.WriteLine(ScreenText.Dump(root).TrimEnd());
    actions = await PhonePlatform.OnUi(() => Actionable(PhonePlatform.CurrentPage!).ToList());
    for (var i = 0; i < actions.Count; i++) Console.WriteLine($"  {i + 1}) {Describe(actions[i])}");
    Console.WriteLine("> ");
}

// The walk goes depth first through the visual tree. A hidden element prunes its whole subtree.
// Controls and views with a tap recognizer are yielded, and after that only layouts are entered,
// so the buttons inside a tappable card are listed too. A CollectionView adds one ListItem per
// source item, up to ScreenText.MaxItems, instead of its rendered rows.
static IEnumerable<Element> Actionable(Element e)
{
    if (e is VisualElement { IsVisible: false }) yield break;
    if (e is Button or Entry or Editor or SearchBar or Switch or CheckBox or Picker
        || e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
    {
        yield return e;
        if (e is not Layout) yield break;
    }
    if (e is ItemsView { ItemsSource: System.Collections.IEnumerable items } list and CollectionView)
    {
        foreach (var item in items.Cast<object>().Take(ScreenText.MaxItems)) yield return new ListItem((CollectionView)list, item);
        yield break;
    }
    foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
        foreach (var a in Actionable(child)) yield return a;
}

// Any other element is shown by its type name plus the text of up to three labels inside it.
static string Describe(Element e) => e switch
{
    Button b => $"button \"{b.Text}\"",
    Entry en => $"entry \"{en.Placeholder}\"",
    Editor ed => $"editor \"{ed.Placeholder}\"",
    SearchBar sb => $"search \"{sb.Placeholder}\"",
    Switch sw => $"switch ({(sw.IsToggled ? "on" : "off")})",
    CheckBox cb => $"checkbox ({(cb.IsChecked ? "on" : "off")})",
    Picker p => $"picker \"{p.Title}\" (type the item's number)",
    ListItem li => $"list item {li.Item}",
    _ => $"tap {e.GetType().Name} " + string.Join(" ", ((IVisualTreeElement)e).GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).Take(3)),
};

static void Tap(Element e)
{
    switch (e)
    {
        case Button b: b.SendClicked(); break;
        case Switch sw: sw.IsToggled = !sw.IsToggled; break;
        case CheckBox cb: cb.IsChecked = !cb.IsChecked; break;
        case ListItem li:
            // Selection is set only when the list allows selection.
            if (li.List.SelectionMode != SelectionMode.None) li.List.SelectedItem = li.Item;
            // The row's own tap, as a finger on it would send.
            if ((li.List.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(li.Item, li.List) : li.List.ItemTemplate)?.CreateContent() is View row)
            {
                // The row is built fresh from the template, or from the selector's choice for this
                // item. It is bound to the item and parented to the list so its bindings resolve.
                // Then the first view with a tap recognizer, the row itself before its
                // descendants, gets the tap.
                row.BindingContext = li.Item;
                row.Parent = li.List;
                foreach (var v in new[] { row }.Concat(((IVisualTreeElement)row).GetVisualTreeDescendants().OfType<View>()))
                    if (v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) { Tap(v); break; }
            }
            break;
        case View v:
            foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>())
            {
                // SendTapped is found by reflection. The view is passed as the first argument and
                // every other parameter gets null, and every tap recognizer on the view fires.
                var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!;
                send.Invoke(g, send.GetParameters().Select((p, i) => i == 0 ? (object?)v : null).ToArray());
            }
            break;
    }
}

static void Type(Element e, string text)
{
    switch (e)
    {
        case Entry en: en.Text = text; en.SendCompleted(); break;
        case Editor ed: ed.Text = text; break;
        case SearchBar sb: sb.Text = text; sb.OnSearchButtonPressed(); break;
        // A picker takes the item's number starting from 1, so type 3 2 selects index 1.
        // Non-numbers are ignored, as are elements of any other kind.
        case Picker p when int.TryParse(text, out var i): p.SelectedIndex = i - 1; break;
    }
}

/// <summary>One row of a list, as something to tap.</summary>
sealed class ListItem(CollectionView list, object item) : Element
{
    /// <summary>
    /// Because ListItem is an Element, a list row can sit in the action list and pass through
    /// Describe and Tap like a control.
    /// </summary>
    public CollectionView List { get; } = list;
    public object Item { get; } = item;
}
