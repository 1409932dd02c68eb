namespace Valdarex.WinUI.Services.Files;

/// <summary>One choice in a file dialog: a label and its extensions.</summary>
public sealed record FileFilterChoice(string Label, IReadOnlyList<string> Extensions)
{
    public bool IsWildcard => Extensions.Count == 1 && Extensions[0] == "*";
}

/// <summary>Parses <c>|</c>-separated filter strings into dialog choices.
/// Patterns other than the plain <c>*.ext</c> shape are dropped.</summary>
public static class FileFilter
{
    public static IReadOnlyList<FileFilterChoice> Parse(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return [];
        }

        string[] segments = filter.Split('|');
        var choices = new List<FileFilterChoice>();
        for (int i = 0; i + 1 < segments.Length; i += 2)
        {
            var extensions = new List<string>();
            foreach (string pattern in segments[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (pattern is "*.*" or "*")
                {
                    // All-files wildcard swallows the whole choice.
                    extensions.Clear();
                    extensions.Add("*");
                    break;
                }

                if (pattern.StartsWith("*.", StringComparison.Ordinal) && pattern.Length > 2
                    && pattern.IndexOfAny(['*', '?'], 0) == 0
                    && pattern.IndexOfAny(['*', '?'], 1) < 0)
                {
                    extensions.Add(pattern[1..].ToLowerInvariant());
                }
            }

            if (extensions.Count > 0)
            {
                choices.Add(new FileFilterChoice(segments[i].Trim(), extensions));
            }
        }

        return choices;
    }

    /// <summary>For an open dialog: no filter, all-files, or empty choices → "*";
    /// otherwise the distinct extensions of every parsed choice, in first-appearance order.</summary>
    public static IReadOnlyList<string> ForOpen(string? filter)
    {
        IReadOnlyList<FileFilterChoice> choices = Parse(filter);
        if (choices.Count == 0 || choices.Any(static c => c.IsWildcard))
        {
            return ["*"];
        }

        return choices.SelectMany(static c => c.Extensions).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>For a save dialog: the parsed choices minus the all-files wildcard, or a
    /// one-element fallback derived from the suggested filename when nothing concrete
    /// remains.</summary>
    public static IReadOnlyList<FileFilterChoice> ForSave(string? filter, string suggestedFileName)
    {
        var named = Parse(filter).Where(static c => !c.IsWildcard).ToList();
        if (named.Count > 0)
        {
            return named;
        }

        string ext = Path.GetExtension(suggestedFileName);
        return [new FileFilterChoice(
            string.IsNullOrEmpty(ext) ? "File" : ext.TrimStart('.').ToUpperInvariant(),
            [string.IsNullOrEmpty(ext) ? ".dat" : ext.ToLowerInvariant()])];
    }
}
