namespace Valdarex.Licensing;

/// <summary>
/// Las llaves del server que ya no firman, embebidas como recurso del assembly, en
/// minúsculas. Las líneas vacías y las que empiezan con # se ignoran.
/// </summary>
public static class RetiredServerKeys
{
    private const string Resource = "Valdarex.Licensing.Keys.server-keys-retired.txt";

    public static IReadOnlySet<string> Embedded { get; } = Load();

    private static HashSet<string> Load()
    {
        var assembly = typeof(RetiredServerKeys).Assembly;
        using var stream = assembly.GetManifestResourceStream(Resource);
        if (stream is null) return [];

        using var reader = new StreamReader(stream);
        var keys = new HashSet<string>();
        foreach (var line in reader.ReadToEnd()
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Where(l => !l.StartsWith('#')))
        {
            keys.Add(line.ToLowerInvariant());
        }
        return keys;
    }
}
