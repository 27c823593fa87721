/*
 * Flattens a page's title lines, block texts and footer into one newline-joined string.
 */
namespace JalvaTec;

internal sealed record ReasonDocPage(
    string Title, string StampLine, string DocNoLine,
    List<RBlock> Blocks, string Footer)
{
    public string AllText
    {
        get
        {
            var parts = new List<string> { Title, StampLine, DocNoLine };
            foreach (var b in Blocks)
            {
                // Only headings, paragraphs, tables and signature parties add text; other blocks,
                // such as spaces, are skipped.
                switch (b)
                {
                    case RHeading h:
                        parts.Add(h.Text);
                        break;
                    case RPara p:
                        parts.Add(p.Text);
                        break;
                    case RTable tb:
                        // Cells are added row by row, so a 2x2 table adds four strings.
                        parts.AddRange(tb.Rows.SelectMany(r => r).Select(c => c.Text));
                        break;
                    case RSign s:
                        parts.AddRange(s.Parties.SelectMany(p => new[] { p.Role, p.Company, p.PersonLabel, p.Person }));
                        break;
                }
            }
            parts.Add(Footer);
            // Empty parts still get separators, so an empty Title yields a leading newline.
            return string.Join("\n", parts);
        }
    }
}
