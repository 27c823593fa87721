using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 축산물이력관리시스템 대량일괄처리 Excel의 한 줄. 열 순서는 MeatwatchCodes.Headers를 따른다:
/// 매입.매출일자, 매입.매출번호, 거래구분, 반품구분, 매입.매출처 사업자등록번호, 매입.매출처명, 매입.매출처 대표자명,
/// 입출고창고 사업자등록번호, 입출고연계번호, 이력번호, 부위코드, 부위명, 수량(박스), 중량(Kg).
/// </summary>
internal sealed record MeatwatchFileLine(
    string Trade,                // 거래구분 — MeatwatchCodes의 매출/매입
    DateTime Date,
    string Number,               // 원장번호(내부 ID)를 그대로 적는다
    string PartnerBizNo,
    string PartnerName,
    string PartnerRep,
    string TraceNo,              // 이력번호
    string PartCode,
    string PartName,
    decimal Boxes,
    decimal Kg);

internal static class MeatwatchFile
{
    /// <summary>
    /// The header is always row 0, so an empty input still yields one row.
    /// </summary>
    public static List<object[]> Rows(IEnumerable<MeatwatchFileLine> lines)
    {
        var rows = new List<object[]>
        {
            MeatwatchCodes.Headers.Cast<object>().ToArray(),
        };
        foreach (var line in lines)
        {
            // Cells follow Headers one to one. Both warehouse columns are always empty, and the
            // return flag is always ReturnNormal.
            rows.Add(
            [
                line.Date.ToString(MeatwatchCodes.DateFormat, CultureInfo.InvariantCulture),
                line.Number,
                line.Trade,
                MeatwatchCodes.ReturnNormal,
                MeatwatchCodes.BizNo(line.PartnerBizNo),
                line.PartnerName.Trim(),
                line.PartnerRep.Trim(),
                "",                             // 입출고창고 사업자등록번호 — 비워 둔다
                "",                             // 입출고연계번호 — 비워 둔다
                line.TraceNo.Trim(),
                line.PartCode,
                line.PartName,
                line.Boxes,
                line.Kg,
            ]);
        }
        return rows;
    }

    public static void WriteXlsx(string path, IEnumerable<MeatwatchFileLine> lines)
        => MiniXlsx.Write(path, MeatwatchCodes.SheetName, Rows(lines), false);

    /// <summary>Excel 양식과 같은 열·순서의 CSV.</summary>
    public static string BuildCsv(IEnumerable<MeatwatchFileLine> lines)
    {
        var builder = new System.Text.StringBuilder();
        // Index 0 is the header row added by Rows.
        foreach (var (row, index) in Rows(lines).Select((r, i) => (r, i)))
        {
            builder.Append(string.Join(",", row.Select(cell =>
            {
                // "0.##" rounds and drops trailing zeros. For example, 12.345 gives "12.35" and
                // 3.0 gives "3".
                string text;
                if (index == 0)
                {
                    // 헤더의 줄바꿈은 공백으로 바꾼다.
                    text = (Convert.ToString(cell, CultureInfo.InvariantCulture) ?? "").Replace("\n", " ");
                }
                else
                {
                    // 숫자는 소수 둘째 자리까지 적는다.
                    text = cell is decimal value
                        ? value.ToString("0.##", CultureInfo.InvariantCulture)
                        : (Convert.ToString(cell, CultureInfo.InvariantCulture) ?? "");
                }
                // A cell with a comma, quote or "\n" is quoted and its quotes doubled. For
                // example, a"b becomes "a""b".
                return Escape(text);
            })));
            // Every row ends in CRLF, including the last.
            builder.Append("\r\n");
        }
        return builder.ToString();
    }

    /// <summary>CSV를 CP949로 저장한다.</summary>
    public static void WriteCsv(string path, IEnumerable<MeatwatchFileLine> lines)
    {
        // Code page 949 is not available on .NET without this provider, and GetEncoding(949) would
        // throw. Registering again on later calls does no harm.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        File.WriteAllText(path, BuildCsv(lines), System.Text.Encoding.GetEncoding(949));
    }

    private static string Escape(string value)
        => value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    /// <summary>파일 지문 — ④ 신고 완료 표시에 보여 주는 값.</summary>
    public static string Sha256(string path)
    {
        // Hashes the bytes as they are on disk, so any edit after writing changes the fingerprint.
        using var stream = File.OpenRead(path);
        // Gives 64 uppercase hex characters; the done dialog shows the first 16.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>장부 폴더 아래 수입축산물신고/yyyy-MM 폴더를 만들어 돌려준다.</summary>
    public static string Folder(DateTime when)
    {
        var dir = Path.Combine(AppPaths.LedgerDir, "수입축산물신고", when.ToString("yyyy-MM", CultureInfo.InvariantCulture));
        // Does nothing if the month folder already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }
}
