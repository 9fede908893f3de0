// Stand-in for the phone platform (Android) that MAUI runs on here; not a real device.
using System.Collections;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace DorlaZo.StandIn.Platform;

/// <summary>Renders what a page shows as indented text (the phone's screen, without pixels).</summary>
public static class ScreenText
{
    /// <summary>Max items shown per list.</summary>
    public static int MaxItems { get; set; } = 40;

    public static string Dump(Element page)
    {
        if (PhonePlatform.Window != null && !PhonePlatform.Ui.IsCurrent)
            return PhonePlatform.OnUi(() => Dump(page)).GetAwaiter().GetResult();
        var sb = new StringBuilder();
        foreach (var line in Render(page, 0)) sb.AppendLine(line);
        return sb.ToString();
    }

    static string Pad(int depth) => new(' ', depth * 2);

    static string Q(string? s) => s == null ? "" : s.Replace("\r", "").Replace("\n", " / ");

    static IEnumerable<string> Render(Element? e, int d)
    {
        if (e == null) yield break;
        if (e is VisualElement { IsVisible: false }) yield break;
        switch (e)
        {
            case Shell shell:
                var tabs = shell.CurrentItem?.Items.Where(s => s.IsVisible).ToList();
                if (tabs is { Count: > 1 })
                    yield return Pad(d) + "Tabs: " + string.Join(" | ", tabs.Select(s =>
                        s == shell.CurrentItem!.CurrentItem ? $"[{s.Title}]" : s.Title));
                var current = PhonePlatform.Window?.Page == shell ? PhonePlatform.CurrentPage : shell.CurrentPage;
                foreach (var l in Render(current, d)) yield return l;
                yield break;
            case Page p:
                yield return Pad(d) + $"== {p.GetType().Name}" + (string.IsNullOrEmpty(p.Title) ? "" : $" \"{Q(p.Title)}\"") + " ==";
                if (p.ToolbarItems.Count > 0)
                    yield return Pad(d) + "Toolbar: " + string.Join(" ", p.ToolbarItems.Select(t => $"[{t.Text}]"));
                break;
            case Label l:
                var text = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;
                if (!string.IsNullOrWhiteSpace(text)) yield return Pad(d) + Q(text);
                yield break;
            case Button b:
                yield return Pad(d) + $"[ {Q(b.Text)} ]" + (b.IsEnabled ? "" : " (disabled)");
                yield break;
            case ImageButton ib:
                yield return Pad(d) + $"[image button {ib.Source}]";
                yield break;
            case SearchBar sb:
                yield return Pad(d) + $"Search: \"{Q(sb.Text)}\" ({Q(sb.Placeholder)})";
                yield break;
            case Entry en:
                yield return Pad(d) + $"Entry: \"{(en.IsPassword ? new string('*', en.Text?.Length ?? 0) : Q(en.Text))}\"" +
                    (string.IsNullOrEmpty(en.Placeholder) ? "" : $" ({Q(en.Placeholder)})") + (en.IsEnabled ? "" : " (disabled)");
                yield break;
            case Editor ed:
                yield return Pad(d) + $"Editor: \"{Q(ed.Text)}\"" + (string.IsNullOrEmpty(ed.Placeholder) ? "" : $" ({Q(ed.Placeholder)})");
                yield break;
            case Switch sw:
                yield return Pad(d) + $"Switch: {(sw.IsToggled ? "on" : "off")}";
                yield break;
            case CheckBox cb:
                yield return Pad(d) + (cb.IsChecked ? "[x]" : "[ ]");
                yield break;
            case RadioButton rb:
                yield return Pad(d) + (rb.IsChecked ? "(o) " : "( ) ") + Q(rb.Content?.ToString());
                yield break;
            case Picker pk:
                var sel = pk.SelectedIndex >= 0 && pk.SelectedIndex < pk.Items.Count ? pk.Items[pk.SelectedIndex] : "-";
                // A picker on a device shows only the chosen item until it is opened, but this
                // line also lists up to eight options and adds ", ..." after them when there are
                // more, so a picker with ten items prints eight names and then ", ...".
                yield return Pad(d) + $"Picker {Q(pk.Title)}: {Q(sel)} (of {pk.Items.Count}: {string.Join(", ", pk.Items.Take(8).Select(Q))}{(pk.Items.Count > 8 ? ", ..." : "")})";
                yield break;
            case DatePicker dp:
                yield return Pad(d) + $"Date: {dp.Date:yyyy-MM-dd}";
                yield break;
            case TimePicker tp:
                yield return Pad(d) + $"Time: {tp.Time}";
                yield break;
            case Slider sl:
                yield return Pad(d) + $"Slider: {sl.Value} ({sl.Minimum}..{sl.Maximum})";
                yield break;
            case Stepper st:
                yield return Pad(d) + $"Stepper: {st.Value}";
                yield break;
            case ProgressBar pb:
                yield return Pad(d) + $"Progress: {pb.Progress:P0}";
                yield break;
            case ActivityIndicator ai:
                if (ai.IsRunning) yield return Pad(d) + "(busy...)";
                yield break;
            case Image im:
                if (im.Source != null) yield return Pad(d) + $"[image {im.Source}]";
                yield break;
            case WebView wv:
                yield return Pad(d) + $"[web {(wv.Source as UrlWebViewSource)?.Url ?? wv.Source?.GetType().Name}]";
                yield break;
            // This text screen never calls the view's drawable and prints only a placeholder,
            // whereas a device shows whatever that drawable paints.
            case GraphicsView:
                yield return Pad(d) + "[graphics]";
                yield break;
            case ItemsView iv:
                foreach (var l in Items(iv, d)) yield return l;
                yield break;
            case ListView lv:
                foreach (var l in List(lv.ItemsSource, lv.ItemTemplate, lv, null, lv.Header, lv.Footer, d)) yield return l;
                yield break;
        }

        var kids = Children(e).ToList();
        if (IsRow(e) && kids.Count > 1)
        {
            var parts = kids.Select(k => Render(k, 0).ToList()).Where(x => x.Count > 0).ToList();
            if (parts.All(x => x.Count == 1))
            {
                if (parts.Count > 0) yield return Pad(d) + string.Join("  |  ", parts.Select(x => x[0].Trim()));
                yield break;
            }
        }
        var childDepth = e is Page ? d + 1 : d;
        foreach (var k in kids)
            foreach (var l in Render(k, childDepth)) yield return l;
    }

    static bool IsRow(Element e) => e switch
    {
        HorizontalStackLayout => true,
        StackLayout s => s.Orientation == StackOrientation.Horizontal,
        Grid g => g.RowDefinitions.Count <= 1 && g.ColumnDefinitions.Count > 1,
        _ => false,
    };

    static IEnumerable<Element> Children(Element e) => e switch
    {
        ContentPage cp => cp.Content is { } c ? new[] { (Element)c } : [],
        ScrollView sv => sv.Content is { } c ? new[] { (Element)c } : [],
        ContentView cv => cv.Content is { } c ? new[] { (Element)c } : [],
        Border b => b.Content is { } c ? new[] { (Element)c } : [],
        Microsoft.Maui.Controls.Layout l => l.Children.OfType<Element>(),
        IVisualTreeElement v => v.GetVisualChildren().OfType<Element>(),
        _ => [],
    };

    static IEnumerable<string> Items(ItemsView iv, int d)
    {
        object? header = null, footer = null;
        if (iv is StructuredItemsView s) { header = s.Header; footer = s.Footer; }
        return List(iv.ItemsSource, iv.ItemTemplate, iv, iv.EmptyView, header, footer, d);
    }

    static IEnumerable<string> List(IEnumerable? source, DataTemplate? template, Element owner, object? empty,
        object? header, object? footer, int d)
    {
        foreach (var l in Extra(header, d)) yield return l;
        var items = source?.Cast<object?>().ToList() ?? new();
        if (items.Count == 0)
            foreach (var l in Extra(empty, d)) yield return l;
        // A list on a device scrolls through every item, but this screen renders at most MaxItems
        // (40 by default) and counts the rest, so 45 items give 40 entries and then "... (5
        // more)".
        foreach (var item in items.Take(MaxItems))
        {
            var lines = Item(item, template, owner, d + 1).ToList();
            if (lines.Count == 0) continue;
            yield return Pad(d) + "- " + lines[0].TrimStart();
            foreach (var l in lines.Skip(1)) yield return l;
        }
        if (items.Count > MaxItems) yield return Pad(d) + $"... ({items.Count - MaxItems} more)";
        foreach (var l in Extra(footer, d)) yield return l;
    }

    static IEnumerable<string> Extra(object? x, int d) => x switch
    {
        null => [],
        Element el => Render(el, d).ToList(),
        _ => [Pad(d) + Q(x.ToString())],
    };

    static IEnumerable<string> Item(object? item, DataTemplate? template, Element owner, int d)
    {
        if (template is DataTemplateSelector sel) template = sel.SelectTemplate(item, owner);
        if (template == null) return [Pad(d) + Q(item?.ToString())];
        try
        {
            var content = template.CreateContent();
            if (content is ViewCell vc) content = vc.View;
            else if (content is TextCell tc) { tc.BindingContext = item; return [Pad(d) + Q(tc.Text) + (string.IsNullOrEmpty(tc.Detail) ? "" : " - " + Q(tc.Detail))]; }
            if (content is not Element view) return [Pad(d) + Q(item?.ToString())];
            view.BindingContext = item;
            var lines = Render(view, d).ToList();
            view.BindingContext = null;
            return lines.Count > 0 ? lines : [Pad(d) + Q(item?.ToString())];
        }
        catch (Exception)
        {
            return [Pad(d) + Q(item?.ToString())];
        }
    }
}
