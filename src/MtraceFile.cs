/*
 * Turns domestic purchase lines into rows for the trace-report upload file and writes that file.
 * Prepare filters and checks lines, guesses missing pork part codes, and gives a reason for each
 * line it drops. Build writes the goods-receipt layout and BuildPork writes the P1 pork layout
 * from those rows. Save writes the text as cp949.
 */
using System.Globalization;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 국내산 이력신고 파일(축산물이력제 사이트의 파일 전송용, '|'로 나눈 글자 파일, cp949).
/// 입고 파일 한 줄: 입고일자|이력번호|부위코드|중량kg|매입처 사업자번호|매입처 영업허가번호|매입처명
/// 돼지 매입실적 한 줄: P1|매입일자|매입처 유형|묶음번호|이력번호|부위코드|중량kg|매입처 사업자번호|매입처명
/// (묶음번호 L…만 있는 줄은 이력번호 칸이 빈다 — <see cref="MtraceScripts.FirstTraceOf"/>가 읽는 자리)
/// </summary>
internal static class MtraceFile
{
    public static readonly string[] SupplierTypes = ["가공장", "도축장", "식육판매업", "기타"];

    /// <summary>파일에 넣을 한 줄. CodeGuessed면 부위코드를 품목 이름으로 짐작했다.</summary>
    internal sealed record Row(MtraceLine Line, string PartCode, bool CodeGuessed);

    /// <summary>미신고 매입 줄을 파일 줄로. 넣지 못한 줄은 까닭과 함께 skipped에.</summary>
    public static (List<Row> Rows, List<string> Skipped) Prepare(IEnumerable<MtraceLine> lines)
    {
        var rows = new List<Row>();
        var skipped = new List<string>();
        // Only purchase lines are considered; other kinds are dropped without a skip reason.
        foreach (var l in lines.Where(l => l.Kind == Mtrace.Purchase))
        {
            var name = $"{l.Date:MM-dd} {l.ItemName}";
            var trace = (l.TraceNo ?? "").Trim().ToUpperInvariant();
            // The checks run in order and a line is skipped with the first reason that applies
            // only: bad trace number, then no weight, then poultry.
            if (!MeatManagementRules.TraceFormat(trace)) { skipped.Add(name + ": 이력번호 없음·형식 다름"); continue; }
            if (l.Kg <= 0) { skipped.Add(name + ": 중량 없음"); continue; }
            if (Mtrace.Poultry(l.Species)) { skipped.Add(name + ": 닭·오리는 가금 신고 화면에서"); continue; }
            var code = l.PartCode;
            var guessed = false;
            // Only pork with an empty code is guessed. Non-pork lines with no code are kept with
            // an empty code.
            if (code.Length == 0 && Pork(l))
            {
                // Spaces are removed from the item name before matching, so "앞 다리" is compared as
                // "앞다리". The first part name contained in it wins. With no match, the default
                // pair's null Key becomes "".
                code = TraceAppQr.PartNames.FirstOrDefault(p => l.ItemName.Replace(" ", "").Contains(p.Value)).Key ?? "";
                guessed = code.Length > 0;
                if (!guessed) { skipped.Add(name + ": 돼지 부위코드를 알 수 없음"); continue; }
            }
            rows.Add(new Row(l, code, guessed));
        }
        return (rows, skipped);
    }

    /// <summary>
    /// A recorded species is used as is; only an empty species falls back to the guess.
    /// </summary>
    private static bool Pork(MtraceLine l) =>
        (l.Species.Length > 0 ? l.Species : Mtrace.GuessSpecies(l.TraceNo, l.ItemName, l.PartCode)) == "돼지";

    public static bool IsPork(Row row) => Pork(row.Line);

    /// <summary>
    /// Lines are joined with CRLF and the text also ends with CRLF. Business numbers keep only
    /// their digits, and licence and partner name are cleaned of pipes and line breaks.
    /// </summary>
    public static string Build(IEnumerable<Row> rows) =>
        string.Join("\r\n", rows.Select(r => string.Join("|", r.Line.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            r.Line.TraceNo.Trim().ToUpperInvariant(), r.PartCode, Kg(r.Line.Kg), Digits(r.Line.BizNo), Clean(r.Line.License),
            Clean(r.Line.PartnerName)))) + "\r\n";

    public static string BuildPork(IEnumerable<Row> rows, string supplierType) =>
        string.Join("\r\n", rows.Select(r =>
        {
            var trace = r.Line.TraceNo.Trim().ToUpperInvariant();
            // A trace number that starts with L is a bundle number. It goes in the bundle column
            // and the trace column stays empty; otherwise it is the other way round.
            var bundle = trace.StartsWith("L", StringComparison.Ordinal);
            return string.Join("|", "P1", r.Line.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), supplierType,
                bundle ? trace : "", bundle ? "" : trace, r.PartCode, Kg(r.Line.Kg), Digits(r.Line.BizNo), Clean(r.Line.PartnerName));
        })) + "\r\n";

    public static void Save(string path, string text)
    {
        // Code page 949 is not available to Encoding.GetEncoding on .NET until the code-pages
        // provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllText(path, text, Encoding.GetEncoding(949));
    }

    /// <summary>
    /// Two decimals at most, with no trailing zeros: 12.50 becomes "12.5" and 10.00 becomes "10".
    /// </summary>
    private static string Kg(decimal kg) => kg.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// For example, "123-45-67890" becomes "1234567890".
    /// </summary>
    private static string Digits(string s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());
    /// <summary>
    /// Pipes and line breaks become spaces, so a field can never split a column or a line of the
    /// file.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
}
