/*
 * Flags possible double entries in the ledger and keeps a saved list of groups the user has
 * confirmed as real. Find groups rows with a positive total by kind, trimmed partner name and
 * calendar date, and gives each row in a group of two or more a Mark. Text and Tip turn a Mark
 * into a label and a tooltip. LoadOk and SetOk read and rewrite the confirmed keys, which are
 * newline-separated and stored under one setting.
 */
using System.Collections;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace JalvaTec;

internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    internal enum BatchPrintChoice { Print, Preview, Cancel }
}

internal static class LedgerSameDay
{
    public const string OkKey = "ledger.sameday.ok"; // "kind|거래처|yyyy-MM-dd|건수" 줄 묶음(확인됨 표시)
    public const string LegacyMemo = "타사 데이터 가져오기"; // 옛 버전 가져오기 표시
    /// <summary>
    /// Confirmed keys dated more than this many days before today are dropped whenever SetOk saves.
    /// </summary>
    private const int KeepDays = 400;

    public static bool IsLegacy(LedgerRow r) => r.Memo.StartsWith(LegacyMemo, StringComparison.Ordinal);

    /// <summary>
    /// The row count is part of the key, so adding or removing a row in a group changes its key and
    /// an earlier confirmation no longer matches.
    /// </summary>
    public static string KeyOf(TransactionKind kind, string partner, DateTime date, int count) =>
        $"{(int)kind}|{partner.Trim()}|{date:yyyy-MM-dd}|{count}";

    /// <summary>거래일(날짜 부분) 단위 — 같은 날·같은 거래처·같은 방향에 2건 이상 + 옛 형식 아님.
    /// 같은 금액까지 맞으면 SameAmount(중복 가능성이 더 높아 따로 표시). 반품은 합계가 음수라 안 잡힘.</summary>
    public static Dictionary<long, Mark> Find(IEnumerable<LedgerRow> rows)
    {
        var result = new Dictionary<long, Mark>();
        foreach (var g in rows.Where(r => r.TotalAmount > 0)
                     .GroupBy(r => (r.Kind, Name: r.PartnerName.Trim(), Date: r.Date.Date)))
        {
            var list = g.ToList();
            // A group is skipped only when every row in it is legacy, so in a mixed group the
            // legacy rows are marked too.
            if (list.Count < 2 || list.All(IsLegacy)) continue;
            var cash = string.Equals(g.Key.Name, "현금 손님", StringComparison.Ordinal); // 같은 날 같은 값 흔함 — 엄격히
            var key = KeyOf(g.Key.Kind, g.Key.Name, g.Key.Date, list.Count);
            foreach (var r in list)
            {
                // Example: amounts 100, 100 and 200 mark the two 100 rows SameAmount and the 200
                // row not.
                var sameAmount = list.Any(o => o.Id != r.Id && o.TotalAmount == r.TotalAmount);
                var sameItems = sameAmount && list.Any(o => o.Id != r.Id && o.TotalAmount == r.TotalAmount
                    && o.Quantity == r.Quantity && string.Equals(o.Summary.Trim(), r.Summary.Trim(), StringComparison.Ordinal));
                // Rows for this cash partner get a mark only when another row has the same amount,
                // quantity and trimmed summary.
                if (cash && !sameItems) continue; // 현금이고 품목·수량·금액이 다 같지는 않으면 경고도 없음
                result[r.Id] = new Mark(list.Count, sameAmount, key, sameItems);
            }
        }
        return result;
    }

    public static string Text(Mark m) => m.SameAmount ? $"⚠중복? 같은 날 {m.Count}건" : $"⚠같은 날 {m.Count}건";

    public static string Tip(Mark m, TransactionKind kind)
    {
        var word = kind == TransactionKind.Sale ? "매출" : "매입";
        return m.SameItems
            ? $"같은 거래처에 같은 날 품목·수량·금액이 똑같은 {word}가 있습니다(같은 날 {m.Count}건) — 실수로 두 번 발행(중복 입력인지) 확인해 보세요.\n실제 두 번 거래가 맞으면 오른쪽 클릭 [중복거래 확인] 또는 상단 확인 단추로 표시를 끕니다."
            : (m.SameAmount
                ? $"같은 거래처에 같은 날 {word}가 {m.Count}건이고 금액이 같은 건이 있습니다 — 중복 입력인지 실제 두 번 거래인지 확인해 보세요.\n맞으면 오른쪽 클릭 [중복거래 확인]으로 표시를 끕니다."
                : $"같은 거래처에 같은 날 {word}가 {m.Count}건입니다 — 중복 입력인지, 추가·수정 {word}인지 확인해 보세요.\n맞으면 오른쪽 클릭 [중복거래 확인]으로 표시를 끕니다.");
    }

    /// <summary>
    /// An empty setting gives an empty set, and blank lines are skipped.
    /// </summary>
    public static HashSet<string> LoadOk(AppDb db) => new(db.GetSetting(OkKey, "").Split('\n')
        .Select(x => x.Trim()).Where(x => x.Length > 0), StringComparer.Ordinal);

    public static void SetOk(AppDb db, string key, bool ok)
    {
        var set = LoadOk(db);
        if (ok) set.Add(key); else set.Remove(key);
        var cut = DateTime.Today.AddDays(-KeepDays);
        // A key that does not split into four fields or whose date does not parse is also dropped.
        var kept = set.Where(k => { var p = k.Split('|'); return p.Length == 4 && DateTime.TryParse(p[2], out var d) && d >= cut; })
                      .OrderBy(k => k, StringComparer.Ordinal);
        db.SaveSetting(OkKey, string.Join("\n", kept));
    }

    /// <param name="Key">확인됨 표시(LoadOk) 키 — 종류|거래처|날짜|건수</param>
    public sealed record Mark(int Count, bool SameAmount, string Key, bool SameItems = false);
}
