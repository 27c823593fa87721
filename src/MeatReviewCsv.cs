/*
 * Reads a review CSV into a list of MeatReviewEntry rows and hashes files as uppercase hex
 * SHA-256. Read checks that there is a header row, at least one further row and every required
 * header. It then turns each non-blank row into an entry, passing text cells through Base-based
 * normalizers and parsing number cells. Any bad number becomes an ArgumentException that names the
 * row's line. A source path that does not exist can be replaced by a unique same-named file found
 * under sourceRoot.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace JalvaTec;

internal sealed record MeatReviewResult(
    string Backup, List<MeatReviewSaved> Rows, bool Preview = false);

internal static class MeatReviewCsv
{
    internal static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    /// <summary>
    /// Keeps only ASCII digits in their order, so "12-3 45" gives "12345", and text with no digits
    /// gives an empty string.
    /// </summary>
    internal static string Biz(string value)
        => new(value.Where(char.IsAsciiDigit).ToArray());
    /// <summary>
    /// Invariant culture with NumberStyles.Number accepts thousands separators and a decimal point,
    /// so "1,234.5" gives 1234.5. Empty or other text throws FormatException.
    /// </summary>
    internal static decimal Number(string value)
        => decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
    /// <summary>
    /// Drops a trailing parenthetical only when the first '(' is not at index 0 and the trimmed
    /// value ends in ')'. For example, "kg (box)" gives "kg", while "(box)" stays "(box)".
    /// </summary>
    internal static string Base(string value)
    {
        int open = value.IndexOf('(');
        return open > 0 && value.TrimEnd().EndsWith(')')
            ? value[..open].Trim() : value.Trim();
    }
    /// <summary>
    /// An unmatched value comes back trimmed but keeps any parenthetical.
    /// </summary>
    internal static string Domain(string value) => Base(value) switch
    {
        "" or "미확인" => "미확인",
        "국내" or "국산" or "국내산" => "국내산",
        "수입" or "수입산" => "수입산",
        _ => value.Trim()
    };
    internal static string Species(string value)
    {
        string exact = Base(value);
        return new[] { "소", "돼지", "닭", "오리", "계란" }.Contains(exact)
            ? exact : value.Trim();
    }
    /// <summary>
    /// "KG(box)" gives "KG", so the case is kept while the parenthetical is removed.
    /// </summary>
    internal static string Unit(string value)
        => Base(value).Equals("kg", StringComparison.OrdinalIgnoreCase)
            && value.Trim().Length > 2
            ? Base(value) : value.Trim();
    internal static List<MeatReviewEntry> Read(string path, string sourceRoot = "")
    {
        var rows = TabularReader.Read(path);
        if (rows.Count < 2)
            throw new ArgumentException("검수 CSV의 머리글과 매입행이 필요합니다.");
        // The header map is keyed by trimmed text with a leading BOM removed. A duplicate header
        // makes ToDictionary throw.
        var headers = rows[0].Select((s, i) => (s.Trim().TrimStart('\uFEFF'), i))
            .ToDictionary(x => x.Item1, x => x.Item2);
        foreach (string header in new[]
        {
            "매입거래ID", "매입행ID", "거래일", "기존거래처ID",
            "원래수량", "원래단위", "원래금액", "이력번호_원문확인만",
            "원본파일", "SHA256"
        })
            if (!headers.ContainsKey(header))
                throw new ArgumentException("필수 머리글 없음: " + header);
        var entries = new List<MeatReviewEntry>();
        // A header that is absent, or a record shorter than the header row, yields "" rather than
        // an error.
        string Value(string[] record, int line, string name)
            => headers.TryGetValue(name, out int i) && i < record.Length
                ? record[i].Trim() : "";
        decimal NumberCell(string[] record, int line, string name)
        {
            try { return Number(Value(record, line, name)); }
            catch (FormatException)
            {
                throw new ArgumentException(
                    $"검수 CSV {line}번째 줄 '{name}' 칸은 숫자로 입력하세요: {Value(record, line, name)}");
            }
        }
        long IdCell(string[] record, int line, string name)
        {
            if (!long.TryParse(Value(record, line, name), out long value))
                throw new ArgumentException(
                    $"검수 CSV {line}번째 줄 '{name}' 칸은 숫자로 입력하세요: {Value(record, line, name)}");
            return value;
        }
        // A blank cell gives null, but a non-blank cell must parse or the row fails.
        decimal? OptionalNumberCell(string[] record, int line, string name)
            => Value(record, line, name).Length == 0
                ? null : NumberCell(record, line, name);
        // Line numbers count the header as 1. Skipped all-blank rows still use up their numbers,
        // so messages match the file's row positions.
        foreach ((string[] record, int line) in rows.Select((r, i) => (r, i + 1))
            .Skip(1).Where(x => x.Item1.Any(s => s.Trim().Length > 0)))
        {
            try
            {
            string source = Value(record, line, "원본파일");
            // All of sourceRoot is searched for each row whose path is missing. The name is
            // compared case-insensitively, and zero or several matches leave the path as written.
            if (!File.Exists(source) && sourceRoot.Length > 0)
            {
                string name = source.Replace('\\', '/').Split('/').Last();
                string[] matches = Directory
                    .GetFiles(sourceRoot, "*", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (matches.Length == 1) source = matches[0];
            }
            string domain = Domain(Value(record, line, "국내수입구분"));
            decimal? verified = OptionalNumberCell(record, line, "실중량kg_확정만");
            entries.Add(new MeatReviewEntry
            {
                TransactionId = IdCell(record, line, "매입거래ID"),
                ItemId = IdCell(record, line, "매입행ID"),
                SupplierId = IdCell(record, line, "기존거래처ID"),
                Date = Value(record, line, "거래일"),
                OriginalQty = NumberCell(record, line, "원래수량"),
                OriginalUnit = Unit(Value(record, line, "원래단위")),
                OriginalAmount = NumberCell(record, line, "원래금액"),
                TraceNo = Value(record, line, "이력번호_원문확인만"),
                VerifiedKg = verified,
                AllocationKg = OptionalNumberCell(record, line, "배분kg") ?? verified,
                Domain = domain,
                Species = Species(Value(record, line, "축종_원문확인만")),
                Part = Value(record, line, "품목부위원문"),
                Grade = Value(record, line, "등급원문"),
                Slaughterhouse = Value(record, line, "도축장_증빙포함"),
                SourceFile = source,
                SourceHash = Value(record, line, "SHA256"),
                SourceLine = Value(record, line, "원본행"),
                Page = (int)OptionalNumberCell(record, line, "원본쪽").GetValueOrDefault(),
                ScalePluId = (long)OptionalNumberCell(record, line, "저울PLUID").GetValueOrDefault(),
                Reviewed = Value(record, line, "검수확정") == "1",
                Reason = Value(record, line, "검수사유")
            });
            }
            catch (FormatException)
            {
                throw new ArgumentException(
                    $"검수 CSV {line}번째 줄: ID·수량·금액·kg·쪽 칸에 숫자가 아닌 값이 있습니다.");
            }
            catch (OverflowException)
            {
                // Reached when decimal.Parse gets a value too large for decimal, or when the page
                // or PLU casts fall out of range.
                throw new ArgumentException(
                    $"검수 CSV {line}번째 줄: 숫자 칸 값이 너무 큽니다.");
            }
        }
        // Entries keep the order of the file's rows.
        return entries;
    }
}
