namespace DorlaZo.Mobile.Services;

/// <summary>Avatar initials from a display name — up to two uppercase letters, "?" when empty.</summary>
internal static class Monogram
{
    public static string Initials(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        // A single word gives its first two letters, e.g. "alice" gives "AL" and "a" gives "A".
        if (parts.Length == 1) return parts[0].Length >= 2 ? parts[0][..2].ToUpperInvariant() : parts[0][..1].ToUpperInvariant();
        // First and last words only, e.g. "Mary Ann Lee" gives "ML". Only spaces split words.
        return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }
}
