namespace Monarch.Core.Net;

public static class Names
{
    public const int MaxLength = 20;

    /// <summary>
    /// A name as others see it: control characters dropped, runs of spaces folded, at most
    /// MaxLength characters. Nothing left gives the fallback.
    /// </summary>
    public static string Clean(string? name, string fallback)
    {
        var kept = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray());
        var folded = string.Join(' ', kept.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (folded.Length > MaxLength) folded = folded[..MaxLength].TrimEnd();
        return folded.Length > 0 ? folded : fallback;
    }
}
