/*
 * Gathers every text key the app's sources name and checks that each has English text. It finds
 * the source folder above the test output, then collects keys in three ways: the XAML `Tr` markup,
 * C# calls to the text helpers, and key-shaped string literals whose first segment is a known text
 * namespace. It also builds keys from a prefix, a suffix and words the code spells out elsewhere.
 * It then asks `Loc` for each key.
 */
using System.Text.RegularExpressions;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.Tests;

/// <summary>Every text key the sources name has English text, so no screen shows a raw key.</summary>
public class TextsTests
{
    /// <summary>
    /// A key starts with a lowercase letter and has at least one dotted segment, so "alerts.kind.x"
    /// matches and "Alerts" alone does not.
    /// </summary>
    private const string Key = @"[a-z][A-Za-z0-9]*(?:\.[A-Za-z0-9_]+)+";

    [Fact]
    public void Every_key_the_code_names_has_English_text()
    {
        // Climbs from the test output folder until a parent holds src/DorlaZo.Mobile.csproj.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "DorlaZo.Mobile.csproj"))) dir = dir.Parent;
        Assert.NotNull(dir);
        var src = Path.Combine(dir!.FullName, "src");
        var all = Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            .ToList();
        // Catalogue files (Loc*.cs under a Services folder) are left out of the scanned code, so
        // their own entries do not count as uses.
        bool IsCatalogue(string f) => Regex.IsMatch(Path.GetFileName(f), @"^Loc[A-Z]?\w*\.cs$") && f.Contains($"Services{Path.DirectorySeparatorChar}");
        var code = all.Where(f => f.EndsWith(".cs") && !IsCatalogue(f)).Select(File.ReadAllText).ToList();
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        // Yields every successful capture group of each match, so a pattern with two groups gives
        // both values.
        IEnumerable<string> Find(string text, string pattern) => Regex.Matches(text, pattern).SelectMany(m => m.Groups.Cast<Group>().Skip(1)).Where(g => g.Success).Select(g => g.Value);

        // XAML: {svc:Tr Key=a.b} and {svc:Tr a.b}.
        foreach (var f in all.Where(f => f.EndsWith(".xaml")))
            keys.UnionWith(Find(File.ReadAllText(f), @"\{svc:Tr\s+(?:Key=)?(" + Key + @")\s*\}"));
        // C#: Loc.T("…"), Loc.Instance["…"], Key = "…" (TrExtension) and the Tr/TrBinding/Translate helpers.
        foreach (var s in code)
            keys.UnionWith(Find(s, $@"(?:Loc\.T\(|Loc\.Instance\[|\bKey\s*=|\b(?:Tr|TrBinding|Translate)\()\s*""({Key})"""));
        // Keys passed through helpers, ternaries and tables: any key-shaped literal of a text namespace.
        var spaces = all.Where(IsCatalogue).SelectMany(f => Find(File.ReadAllText(f), @"\[""(" + Key + @")""\]\s*="))
            .Concat(keys).Select(k => k.Split('.')[0]).ToHashSet();
        // Skips lines naming const string, Preferences or UserSetting, and drops literals ending
        // in a file extension such as .png.
        foreach (var line in code.SelectMany(s => s.Split('\n')).Where(l => !Regex.IsMatch(l, "const string|Preferences|UserSetting")))
            keys.UnionWith(Find(line, $@"""({Key})""").Where(k => spaces.Contains(k.Split('.')[0]) && !Regex.IsMatch(k, @"\.(js|json|png|svg|html|css|jpg|xml|txt)$")));

        // Keys built from a prefix and a set of suffixes the code spells out.
        var text = string.Join("\n", code);
        var notes = string.Join("\n", all.Where(f => Path.GetFileName(f).StartsWith("Notification") && f.EndsWith(".cs")).Select(File.ReadAllText));
        // Takes the outer capture, then every quoted word inside it: {"a","b"} gives a and b.
        IEnumerable<string> Words(string t, string outer) => Find(string.Join(" ", Find(t, outer)), @"""(\w+)""");
        var faq = Words(text, @"string\[\] keys = \{([^}]*)\}").ToList();
        var hubLic = Find(text, @"license\.Suspended \? ""(\w+)"" : ""(\w+)""").ToList();
        // Each key is prefix + word + suffix, so the word "x" in the hubLic row gives
        // hubLic.xTitle and hubLic.xMsg.
        var families = new (string Prefix, string Suffix, IEnumerable<string> Middles)[]
        {
            ("analysis.findings.", "", Find(text, @"\bAdd\(""(\w+)"", FindingTone")),
            ("alerts.kind.", "", Find(notes, @"\bAdd\(""(\w+)"", (?!FindingTone)").Concat(Words(notes, @"Kind is ([^;]*);"))
                .Concat(Find(notes, @"(string kind = [^;]*;)").SelectMany(st => Find(st, @"[?:] ""(\w+)""")))),
            ("tickets.status.", "", Find(text, @"GetTicketCountAsync\(""(\w+)""\)").Concat(Find(text, @"""(\w+)"" => Color"))),
            ("symbolInfo.tradeModes.", "", Words(text, @"TradeModes = \[([^\]]*)\]")),
            ("symbolInfo.execModes.", "", Words(text, @"ExecModes = \[([^\]]*)\]")),
            ("support.faq", "Q", faq), ("support.faq", "A", faq),
            ("hubLic.", "Title", hubLic), ("hubLic.", "Msg", hubLic),
        };
        foreach (var (prefix, suffix, middles) in families)
            keys.UnionWith(middles.Select(m => prefix + m + suffix));

        // Stops the test from passing with no keys checked when the scan finds almost nothing.
        Assert.True(keys.Count > 100, $"the scan found only {keys.Count} keys under {src}");
        // A key counts as missing when `Loc.T` returns it unchanged.
        var missing = keys.Where(k => Loc.T(k) == k).ToList();
        Assert.True(missing.Count == 0, $"{missing.Count} of {keys.Count} keys have no English text:\n" + string.Join("\n", missing));
    }
}
