/*
 * Writes back scan results corrected on the phone. It offers a compare-and-swap update of one
 * auto-scan row, a summary update for pending inbox rows of a file, and a status lookup for a set
 * of scan ids. Each method opens its own connection and runs a single statement.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>폰에서 고친 스캔 결과를 PC 자동스캔함에 되돌려 적을 때 쓰는 쓰기.</summary>
internal sealed partial class AppDb
{
    /// <summary>
    /// 줄이 expected 를 읽은 뒤 그대로일 때만 replacement 로 바꾼다(다른 곳이 먼저 고쳤으면 false — 다시 읽어 재시도).
    /// </summary>
    public bool ReplaceScanIfUnchanged(AutoScanItem expected, AutoScanItem replacement)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The where clause repeats the compared fields of expected, so nothing is updated if any
        // of them changed since the read. Mode and purpose are written but not compared.
        cmd.CommandText = """
            update auto_scan_items
            set mode=@mode, scan_date=@scan_date, partner_name=@partner, status=@status,
                total_amount=@total, result_json=@json, memo=@memo, purpose=@purpose
            where id=@id and status=@old_status and partner_name=@old_partner and total_amount=@old_total
              and result_json=@old_json and memo=@old_memo and scan_date=@old_scan_date
            """;
        AddParam(cmd, "@id", expected.Id);
        AddParam(cmd, "@mode", replacement.Mode);
        AddParam(cmd, "@scan_date", replacement.ScanDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@partner", replacement.PartnerName);
        AddParam(cmd, "@status", replacement.Status);
        AddParam(cmd, "@total", replacement.TotalAmount);
        // Null text is written and compared as an empty string, so a null in expected matches an
        // empty column.
        AddParam(cmd, "@json", replacement.ResultJson ?? "");
        AddParam(cmd, "@memo", replacement.Memo ?? "");
        AddParam(cmd, "@purpose", replacement.Purpose ?? "");
        AddParam(cmd, "@old_status", expected.Status);
        AddParam(cmd, "@old_partner", expected.PartnerName);
        AddParam(cmd, "@old_total", expected.TotalAmount);
        AddParam(cmd, "@old_json", expected.ResultJson ?? "");
        AddParam(cmd, "@old_memo", expected.Memo ?? "");
        // The scan date is compared at whole-second precision, in the same format used when
        // writing it.
        AddParam(cmd, "@old_scan_date", expected.ScanDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>그 파일로 들어온 수신함 기록 가운데 아직 대기인 것의 결과 요약을 바꾼다.</summary>
    public void UpdatePendingInboxSummary(string fileName, string summary)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // This matches every pending row with that file name, so it may change none, one or
        // several.
        cmd.CommandText = "update telegram_inbox set result_summary=@s where file_name=@f and status='대기'";
        AddParam(cmd, "@s", summary);
        AddParam(cmd, "@f", fileName);
        cmd.ExecuteNonQuery();
    }

    /// <summary>자동스캔 줄 번호 → 상태(없어진 줄은 빠진다).</summary>
    public Dictionary<long, string> GetAutoScanStatuses(IEnumerable<long> ids)
    {
        var map = new Dictionary<long, string>();
        // Duplicates are removed first. For example, ids 5, 5, 9 become parameters @i0 and @i1,
        // giving id in (@i0,@i1). An empty list returns without opening the database.
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return map;
        using var db = Open();
        using var cmd = db.CreateCommand();
        var names = list.Select((_, i) => "@i" + i.ToString(CultureInfo.InvariantCulture)).ToList();
        cmd.CommandText = $"select id, status from auto_scan_items where id in ({string.Join(",", names)})";
        for (int i = 0; i < list.Count; i++) AddParam(cmd, names[i], list[i]);
        using var r = cmd.ExecuteReader();
        while (r.Read()) map[r.GetInt64(0)] = r.GetString(1);
        return map;
    }
}
