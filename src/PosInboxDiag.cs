using System.Globalization;

namespace JalvaTec;

/// <summary>명령줄 진단(--diag-pos-inbox [일수]) — 포스 PDA 매입 대기 목록(purhht)을 최근 며칠치 읽어
/// 공급사·날짜·시각 묶음마다 줄 수와 이 장부의 매입처 연결·품목 연결 상태를 적는다.</summary>
internal static class PosInboxDiag
{
    public static int Run(AppDb db, int days, Action<string> output)
    {
        if (!PosSettings.IsConfigured(db))
        {
            output("포스 접속 설정이 없습니다(서버·사용자).");
            return 1;
        }
        days = Math.Max(0, days);
        var since = DateTime.Today.AddDays(-days);
        List<PdaGroup> groups;
        try { groups = PosPdaInbox.ReadAllPending(db, PosPdaInbox.DayOf(since)); }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        {
            output("포스에서 읽지 못했습니다: " + ex.Message);
            return 2;
        }
        var partnerOf = db.GetPosPartnerMap().GroupBy(kv => kv.Value).ToDictionary(g => g.Key, g => g.First().Key);
        var linkedCodes = db.GetPosItemMap().Values.Select(v => v.Trim()).ToList();
        output($"PDA 대기 묶음 {groups.Count}개 ({since:yyyy-MM-dd} 이후)");
        foreach (var g in groups)
        {
            var partner = partnerOf.TryGetValue(g.Supplier, out var pid) ? db.GetPartner(pid)?.Name ?? $"#{pid}" : "(매입처 연결 없음)";
            var unknown = g.Rows.Count(r => !linkedCodes.Any(c => PosPdaInbox.SameBarcode(c, r.Barcode)));
            output(string.Format(CultureInfo.InvariantCulture, "  공급사 {0} → {1} · {2} {3:D6} · 담당 {4} · {5}줄 (품목 연결 안 된 바코드 {6})",
                g.Supplier, partner, g.Day, g.Time, g.Emp, g.Rows.Count, unknown));
        }
        return 0;
    }
}
