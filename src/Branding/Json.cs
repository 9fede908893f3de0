/*
 * Reads typed values out of a JSON object by property name for the document parsers. Each accessor
 * first checks that the element is an object and that the property exists, so absent or
 * wrong-typed values come back as null (an empty array for Strings). Url builds on Str.
 */
namespace DorlaZo.Mobile.Branding;

using System.Text.Json;

/// <summary>
/// Tiny defensive accessors over <see cref="JsonElement"/>. Everything returns null on any
/// mismatch rather than throwing — hand-edited JSON is common enough that the whole branding
/// fallback story depends on not being able to crash here.
/// </summary>
internal static class Json
{
    public static JsonElement? Obj(JsonElement el, string name)
    {
        if (el.ValueKind == JsonValueKind.Object
            && el.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Object) return v;
        return null;
    }

    public static string? Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.String) return null;
        var s = v.GetString()?.Trim();
        // Whitespace-only text trims to empty and is reported as null, so "  " counts as absent
        // and callers' ??= fallbacks, such as the flat supportEmail, still apply.
        return string.IsNullOrEmpty(s) ? null : s;
    }

    public static string? Url(JsonElement el, string name)
    {
        var s = Str(el, name);
        if (s is null) return null;
        if (!s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
         && !s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return null;
        return s;
    }

    public static bool? Bool(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        // A JSON string "true" or the number 1 is not coerced; both yield null.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    public static double? Num(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;
    }

    public static string[] Strings(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // Non-string entries and entries blank after trimming are dropped, so ["a", 3, " "] gives
        // ["a"].
        return v.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim())
                .Where(s => s.Length > 0)
                .ToArray();
    }
}
