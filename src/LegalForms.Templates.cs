namespace JalvaTec;

#pragma warning disable CA1416 // target OS is Windows

/// One legal-document template.
internal sealed record LegalTemplate(
    string Id,
    string Title,                   // panel display name, e.g. "내용증명"
    string Group,                   // panel group
    string Summary,                 // one-line description shown in the panel
    LegalParty[] Parties,           // who the document is addressed to and stamped by (any number)
    LegalField[] Fields,            // template-specific inputs shown after the party blocks
    Func<LegalValues, string> Intro,                       // introductory text
    string TableHead,                                      // section heading for the amount table
    Func<LegalValues, List<(string Name, string Value)>> Table,      // the amount table (label, amount)
    Func<LegalValues, List<(string Head, string Body)>> Clauses,     // the numbered clauses
    Func<LegalValues, string> Proof,                       // the "증명" closing section
    string[] Checks,                // checklist for the clauses
    string Tip,                     // notes below the clauses
    Func<LegalValues, string>? Warn = null,    // optional warning
    // Optional body title computed from the values.
    Func<LegalValues, string>? TitleOf = null);

/// Typed access to the generate-time value map.
internal sealed class LegalValues
{
    private readonly IReadOnlyDictionary<string, string> values;
    public LegalValues(IReadOnlyDictionary<string, string> v) => values = v;
    /// <summary>
    /// A missing key and a null value both read as "", and values are trimmed, so every accessor
    /// below treats blank and absent alike.
    /// </summary>
    public string S(string k) => values.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
    /// Parse errors degrade to 0.
    public decimal M(string k) => decimal.TryParse(S(k).Replace(",", ""),
        System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    /// <summary>
    /// Only the exact text "1" after trimming counts as true; a missing key or any other text is
    /// false.
    /// </summary>
    public bool B(string k) => S(k) == "1";
    /// <summary>
    /// Goes through M, so unparseable text formats as zero.
    /// </summary>
    public string Won(string k) => LegalForms.Won(M(k));
    public string Date(string k) => LeaseDoc.KDate(S(k));
    /// <summary>
    /// An empty value becomes a run of spaces by default, leaving a blank gap in the text.
    /// </summary>
    public string Or(string k, string blank = "                ") => S(k).Length > 0 ? S(k) : blank;
    /// <summary>
    /// Reads the role-prefixed keys, e.g. Name("x") uses "x.firm" and "x.name".
    /// </summary>
    public string Name(string role) => LeaseDoc.Who(S(role + ".firm"), S(role + ".name"));
}
