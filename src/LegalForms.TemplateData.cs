namespace JalvaTec;

#pragma warning disable CA1416 // target OS is Windows

/// A saved form (Documents → 서식 저장).
internal sealed record LegalDocData
{
    public string Template { get; init; } = "";
    /// <summary>
    /// Ordinal comparison keeps keys case-sensitive and their saved order independent of culture.
    /// </summary>
    public SortedDictionary<string, string> Values { get; init; } =
        new(StringComparer.Ordinal);
    public string Us { get; init; } = ""; // lessee | lessor — remembered perspective
    /// Default true so saved-form files from before the option shipped keep stamping.
    public bool Stamp { get; init; } = true;
}
