/*
 * Reads the amounts in a year-end tax simplification PDF by pulling its embedded XML out of the
 * raw file bytes and totalling the form entries. Read chains the steps: ExtractXml scans the PDF
 * for an embedded stream named XML that holds a yesone document, and Parse walks its form and man
 * elements into one Amounts record and adds notes for the user. Sum merges records from several
 * files. Parse uses AgeAtYearEnd to place medical costs, and Num and ToNum turn element text into
 * decimals.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalvaTec;

/// <summary>국세청 연말정산간소화 "서식PDF"에서 계산사례 금액을 읽는다.
/// PDF 안 임베디드 파일(<yesone>, 서식 XML)에 표 금액과 같은 수가 들어 있다.</summary>
internal static class NtsSimplifiedPdf
{
    /// <summary>
    /// Totals built by Parse or Sum; People counts the distinct resid values seen across all forms,
    /// the taxpayer included.
    /// </summary>
    internal sealed record Amounts
    {
        public int Year { get; init; }
        public string Name { get; init; } = "";
        public int People { get; init; }
        // 카드 소득공제(전통시장·대중교통 제외분)
        public decimal Credit { get; init; }
        public decimal Debit { get; init; }
        public decimal Culture { get; init; }
        public decimal Market { get; init; }
        public decimal Transit { get; init; }
        public decimal Insurance { get; init; }
        public decimal MedicalSelf { get; init; } // 본인 의료비(전액공제 대상)
        public decimal MedicalOther { get; init; } // 그 외·부양가족 의료비
        public decimal MedicalInsured { get; init; } // 보험금(안내만 — 계산에서 뺀다)
        public decimal Education { get; init; }
        public decimal Donation { get; init; }
        public decimal PensionSaving { get; init; }
        public decimal Irp { get; init; }
        public decimal Housing { get; init; }
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    }

    /// <summary>PDF에서 임베디드 파일(<yesone>) XML 문자열을 찾는다.</summary>
    public static string? ExtractXml(byte[] pdf)
    {
        // Latin1 maps every byte to exactly one char, so regex indices are byte offsets into pdf,
        // which lets the stream body be cut straight from the raw array.
        var text = System.Text.Encoding.Latin1.GetString(pdf);
        // Matches a dictionary that mentions /EmbeddedFile and contains no >>, followed directly
        // by the stream keyword and its line break; group 1 is the dictionary content.
        foreach (Match m in Regex.Matches(text,
                     @"<<((?:(?!>>).)*?/EmbeddedFile(?:(?!>>).)*?)>>\s*stream\r?\n",
                     RegexOptions.Singleline))
        {
            var header = m.Groups[1].Value;
            if (!Regex.IsMatch(header, @"/Name\s*/XML\b")) continue;
            int start = m.Index + m.Length;
            // Length is used only when it is a direct number; one followed by two numbers and R is
            // an indirect reference, so the end falls back to the next endstream. Example: /Length
            // 120 with start 5000 gives end 5120.
            var len = Regex.Match(header, @"/Length\s+(\d+)\b(?!\s+\d+\s+R)");
            int end = len.Success
                ? start + int.Parse(len.Groups[1].Value, CultureInfo.InvariantCulture)
                : text.IndexOf("endstream", start, StringComparison.Ordinal);
            // Skips a zero or negative span and a Length that runs past the file, either of which
            // would make AsSpan throw.
            if (end <= start || end > pdf.Length) continue;
            var body = pdf.AsSpan(start, end - start).ToArray();
            try
            {
                byte[] data;
                // Flate bodies are inflated through the zlib wrapper; other bodies are used as
                // stored.
                if (header.Contains("/FlateDecode", StringComparison.Ordinal))
                {
                    using var zs = new ZLibStream(new MemoryStream(body), CompressionMode.Decompress);
                    using var ms = new MemoryStream();
                    zs.CopyTo(ms);
                    data = ms.ToArray();
                }
                else
                {
                    data = body;
                }
                // The text is decoded as UTF-8 with a leading byte-order mark removed, and is
                // accepted only if it contains a yesone element; otherwise the search moves to the
                // next match.
                var xml = System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
                if (xml.Contains("<yesone", StringComparison.Ordinal)) return xml;
            }
            catch (InvalidDataException) { }
        }
        // Null when no candidate stream yields a yesone document, including when every candidate
        // held corrupt compressed data.
        return null;
    }

    /// <summary>
    /// Null when the PDF holds no usable XML.
    /// </summary>
    public static Amounts? Read(string path) =>
        ExtractXml(File.ReadAllBytes(path)) is { } xml ? Parse(xml) : null;

    /// <summary>서식 XML의 금액만 읽는다(항목 단위로 정확히 나뉜다).</summary>
    public static Amounts Parse(string xml)
    {
        // The resid in doc identifies the taxpayer for the per-person rules below. A missing or
        // non-integer att_year becomes 0, which makes every age unknown.
        var d = XDocument.Parse(xml).Root!;
        var doc = d.Element("doc");
        var me = (string?)doc?.Element("resid") ?? "";
        var year = int.TryParse((string?)doc?.Element("att_year"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var yv) ? yv : 0;

        decimal credit = 0, debit = 0, culture = 0, market = 0, transit = 0, insurance = 0,
            mIns = 0, edu = 0, don = 0, psBank = 0, irp = 0, house = 0;
        // Medical and education amounts are kept per resid because the medical split and the
        // education cap are decided per person after all forms are read.
        var medCandidateSelf = new Dictionary<string, decimal>();
        var eduByPerson = new Dictionary<string, decimal>();
        var people = new HashSet<string>();
        var notes = new List<string>();

        foreach (var form in d.Elements("form"))
        {
            var fc = (string?)form.Attribute("form_cd") ?? "";
            foreach (var man in form.Elements("man"))
            {
                var resid = (string?)man.Attribute("resid") ?? "";
                people.Add(resid);
                // The first two characters of form_cd select the card forms: G1 adds to Credit and
                // G2 to G4 add to Debit, and each card form contributes only its sum_data totals,
                // never its data rows.
                var kind = fc.Substring(0, Math.Min(2, fc.Length));
                if (kind is "G1" or "G2" or "G3" or "G4")
                {
                    var sum = man.Element("sum_data");
                    if (sum is not null)
                    {
                        var credit0 = Num(sum.Element("gnrl_sum"));
                        if (fc.StartsWith("G1", StringComparison.Ordinal)) credit += credit0; else debit += credit0;
                        market += Num(sum.Element("tdmr_sum"));
                        transit += Num(sum.Element("trp_sum"));
                        var cult = Num(sum.Element("isld_sum")) + Num(sum.Element("hlet_sum"));
                        culture += cult;
                    }
                    continue;
                }
                foreach (var data in man.Elements("data"))
                {
                    // Each data/sum in any other form is routed by the first letter of form_cd;
                    // letters not listed are ignored.
                    var amt = Num(data.Element("sum"));
                    switch (fc[0])
                    {
                        case 'A': insurance += amt; break;
                        case 'B':
                            if (fc.StartsWith("B2", StringComparison.Ordinal)) // 실손 보험금 — 의료비에서 뺀다
                            {
                                medCandidateSelf[resid] = medCandidateSelf.GetValueOrDefault(resid) - amt;
                                mIns += amt;
                            }
                            else
                            { medCandidateSelf[resid] = medCandidateSelf.GetValueOrDefault(resid) + amt; }
                            break;
                        case 'C': eduByPerson[resid] = eduByPerson.GetValueOrDefault(resid) + amt; break;
                        case 'L': don += amt; break;
                        // E and F forms take ddct_bs_ass_amt instead of sum.
                        case 'E': psBank += Num(data.Element("ddct_bs_ass_amt")); break;
                        case 'F': irp += Num(data.Element("ddct_bs_ass_amt")); break;
                        // D and J forms prefer the ddct attribute on sum when it parses, and
                        // otherwise use the plain sum.
                        case 'D' or 'J': house += ToNum((string?)data.Element("sum")?.Attribute("ddct")) ?? amt; break;
                    }
                }
            }
        }

        decimal mSelfNet = 0, mOtherNet = 0;
        foreach (var (resid, value) in medCandidateSelf)
        {
            // Insurance payouts larger than a person's costs clamp to zero: 1,000,000 spent and
            // 1,200,000 paid back gives -200,000, counted as 0. The taxpayer and anyone 65 or
            // older at year end go to MedicalSelf; an unknown age (-1) goes to MedicalOther.
            var adjusted = Math.Max(decimal.Zero, value);
            if (resid == me || NtsSimplifiedPdf.AgeAtYearEnd(resid, year) is >= 65)
                mSelfNet += adjusted;
            else
                mOtherNet += adjusted;
        }

        // 학생당 300만 원 한도(대학생은 900만 원까지 가능 — 칸에서 수정)
        foreach (var (resid, v) in eduByPerson)
            edu += resid == me ? v : Math.Min(v, 3_000_000m);
        // The taxpayer's own education total is added with no cap. The note appears whenever any
        // other person has education data, even data under the cap.
        if (eduByPerson.Keys.Any(k => k != me)) notes.Add("교육비: 가족은 1명 300만 원까지로 넣었습니다 — 대학생(900만 원)이면 칸을 수정하세요.");
        if (house > 0) notes.Add("주택자금(장기주택저당 이자 등) " + UiHelpers.Money(house)
            + "원을 넣었습니다 — 무주택 세대주·주택 가격·한도 요건은 회계사무실과 확인하세요.");
        if (mIns > 0) notes.Add("실손 보험금 " + UiHelpers.Money(mIns) + "원은 의료비에서 뺐습니다.");
        // People includes the taxpayer, so the note reports one fewer as family members.
        if (people.Count > 1) notes.Add($"가족 {people.Count - 1}명 자료가 같이 들어 있어 함께 더했습니다 — 부양가족 수는 따로 맞추세요.");
        // This note is added unconditionally, so every Parse result carries at least one note.
        notes.Add("장애인 의료비·월세는 간소화 자료로 알 수 없어 넣지 않았습니다.");

        return new Amounts
        {
            Year = year,
            Name = (string?)doc?.Element("name") ?? "",
            People = people.Count,
            Credit = credit, Debit = debit, Culture = culture, Market = market, Transit = transit,
            Insurance = insurance, MedicalSelf = mSelfNet, MedicalOther = mOtherNet, MedicalInsured = mIns,
            Education = edu, Donation = don, PensionSaving = psBank, Irp = irp, Housing = house,
            Notes = notes,
        };
    }

    /// <summary>
    /// A single record is returned unchanged. Otherwise People and the money fields are added
    /// together, Year and Name come from the first record, and repeated notes appear once. The list
    /// must hold at least one record.
    /// </summary>
    public static Amounts Sum(IReadOnlyList<Amounts> list) => list.Count == 1 ? list[0] : new Amounts
    {
        Year = list[0].Year,
        Name = list[0].Name,
        People = list.Sum(a => a.People),
        Credit = list.Sum(a => a.Credit),
        Debit = list.Sum(a => a.Debit),
        Culture = list.Sum(a => a.Culture),
        Market = list.Sum(a => a.Market),
        Transit = list.Sum(a => a.Transit),
        Insurance = list.Sum(a => a.Insurance),
        MedicalSelf = list.Sum(a => a.MedicalSelf),
        MedicalOther = list.Sum(a => a.MedicalOther),
        MedicalInsured = list.Sum(a => a.MedicalInsured),
        Education = list.Sum(a => a.Education),
        Donation = list.Sum(a => a.Donation),
        PensionSaving = list.Sum(a => a.PensionSaving),
        Irp = list.Sum(a => a.Irp),
        Housing = list.Sum(a => a.Housing),
        Notes = list.SelectMany(a => a.Notes).Distinct().ToList(),
    };

    /// <summary>주민번호 앞 두 자리와 일곱째 자리로 그해 말 나이를 구한다(알 수 없으면 -1).</summary>
    internal static int AgeAtYearEnd(string resid, int year)
    {
        if (resid.Length < 7 || year <= 0 || !int.TryParse(resid[..2], out var yy)) return -1;
        // The seventh character sets the century of the two-digit year, and any other character
        // gives -1. Example: first two characters 85, seventh 1, year 2024 gives 2024 - 1985 = 39.
        var century = resid[6] switch
        { '1' or '2' or '5' or '6' => 1900, '3' or '4' or '7' or '8' => 2000, '0' or '9' => 1800, _ => -1 };
        return century < 0 ? -1 : year - (century + yy);
    }

    /// <summary>
    /// Missing or unparsable element text counts as zero.
    /// </summary>
    private static decimal Num(XElement? e) => ToNum((string?)e) ?? 0m;

    /// <summary>
    /// Commas and surrounding spaces are removed before an invariant-culture parse, so 1,234,500
    /// reads as 1234500. Null instead of zero lets callers tell missing text apart, as the housing
    /// fallback does.
    /// </summary>
    private static decimal? ToNum(string? s)
        => decimal.TryParse((s ?? "").Replace(",", "").Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
}
