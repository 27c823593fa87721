/*
 * Before sale documents are printed on the HQ PC, this checks whether the workshop has recorded a
 * label print for each sale's store on that day, and asks the user to confirm when some are
 * missing. BeforePrint first checks Active. It then computes Missing, pulls once with a
 * four-second wait, and computes Missing again. If anything is still missing, it builds a warning
 * that ends with SeenLine. The answer comes from AnswerForTest when that is set, otherwise from a
 * Yes/No box, and true means printing may go ahead.
 */
namespace JalvaTec;

internal static class ShipmentCheck
{
    /// <summary>
    /// Can be replaced. By default it pulls sibling records so that the second Missing call can see
    /// newly arrived label_print rows.
    /// </summary>
    internal static Func<AppDb, Task> Refresh = db => SiblingSync.PullAsync(db);

    /// <summary>
    /// When set, this replaces the message box: it receives the full warning text, and its result
    /// decides whether printing goes ahead.
    /// </summary>
    internal static Func<string, bool>? AnswerForTest;

    public const string EnabledKey = "label.ship_check";

    // 본사 PC 이고 작업장이 따로 있을 때만 확인한다. 설정을 "0" 으로 두면 끈다.
    public static bool Active(AppDb db)
        => db.GetSetting("sync.role") == "hq"
           && db.GetSetting("sync.has_branch") == "1"
           && db.GetSetting(EnabledKey) != "0";

    /// <summary>
    /// Returns true when printing may proceed: the check is inactive, there are no drafts, nothing
    /// is missing, or the user answered Yes.
    /// </summary>
    public static bool BeforePrint(IWin32Window owner, AppDb db, IEnumerable<TransactionDraft> drafts)
    {
        var list = drafts.ToList();
        if (!Active(db) || list.Count == 0) return true;

        var missing = Missing(db, list);
        if (missing.Count == 0) return true;

        // 한 번 끌어와서 다시 본다.
        try { Task.Run(() => Refresh(db)).Wait(TimeSpan.FromSeconds(4)); }
        catch { /* 오프라인이면 마지막 결과대로 묻는다 */ }
        // If the pull failed or did not finish within the wait, this recount uses whatever remote
        // records were already stored.
        missing = Missing(db, list);
        if (missing.Count == 0) return true;

        // At most 12 entries are listed. For example, 15 missing sales show 12 bullet lines plus a
        // line counting the remaining 3.
        string msg = "작업장에서 아래 라벨이 아직 출력되지 않았습니다.\n\n"
            + string.Join("\n", missing.Take(12).Select(m => "• " + m))
            + (missing.Count > 12 ? $"\n…외 {missing.Count - 12}건" : "")
            + "\n\n" + SeenLine(db)
            + "\n\n작업장 작업이 끝난 것이 맞습니까?\n[예] 그래도 인쇄   [아니요] 인쇄하지 않음";
        // 시험에서는 질문 대신 정해 둔 답을 쓴다.
        var answer = AnswerForTest;
        if (answer is not null) return answer(msg);
        // Button2 is the default, so pressing Enter answers No and skips printing.
        var r = MessageBox.Show(owner, msg, "출고 확인 — 작업장 라벨 미출력",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        return r == DialogResult.Yes;
    }

    /// <summary>작업장 PC 가 마지막으로 소식을 보낸 시각을 한 줄로 알려 준다. 6시간 넘게 조용하면
    /// 기록이 아직 안 왔을 수 있다고 덧붙인다.</summary>
    internal static string SeenLine(AppDb db)
    {
        if (!DateTimeOffset.TryParse(db.GetSetting("sync.branch_seen"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var seen))
            return "(작업장 PC가 아직 서버에 소식을 보낸 적이 없습니다)";
        var local = seen.ToLocalTime();
        // Hours since the branch last reported. Under 6 gives the short line; otherwise the hours
        // are truncated, so 7.9 hours shows as 7.
        var hours = (DateTimeOffset.Now - local).TotalHours;
        var label = local.ToString("M월 d일 HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return hours < 6
            ? $"(작업장 PC 마지막 소식: {label})"
            : $"※ 작업장 PC 마지막 소식: {label} — {(int)hours}시간 넘게 소식이 없습니다. "
              + "작업장 PC가 꺼져 있었다면 라벨을 뽑고도 기록이 아직 안 왔을 수 있습니다.";
    }

    /// <summary>
    /// Only Sale drafts are checked. A store is matched by partner id, then by trimmed partner
    /// name. Items that ItemFinder cannot find, or that are marked NoLabel, are skipped. Quantities
    /// are summed per item, so 1.5 and 2 of one item become "3.5". A sale counts as printed when
    /// any label_print row for that day matches the store's key, Name or PrintName.
    /// </summary>
    internal static List<string> Missing(AppDb db, IReadOnlyList<TransactionDraft> drafts)
    {
        var stores = db.GetLabelStores();
        var findItem = SiblingSync.ItemFinder(db);
        var result = new List<string>();
        foreach (var d in drafts.Where(x => x.Kind == TransactionKind.Sale))
        {
            // 거래처→보관출고장
            var store = stores.FirstOrDefault(s => s.PartnerId > 0 && s.PartnerId == d.PartnerId)
                     ?? stores.FirstOrDefault(s => s.Name == d.PartnerName.Trim() || s.PrintName == d.PartnerName.Trim());
            if (store is null) continue;
            var need = d.Lines
                .Select(l => new { Item = findItem(l.ProductName, l.Origin), l.Quantity })
                .Where(x => x.Item is { NoLabel: false })
                .GroupBy(x => x.Item!.FullName)
                .Select(g => $"{g.Key} {g.Sum(x => x.Quantity):0.##}")
                .ToList();
            if (need.Count == 0) continue;
            var day = d.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            bool printed = db.GetLabelRemote(day, day).Any(r => r.Kind == "label_print"
                && (r.StoreKey == "s:" + store.Id || r.Store == store.Name || r.Store == store.PrintName));
            if (!printed) result.Add($"{d.Date:M월 d일} {d.PartnerName} — {string.Join(", ", need)}");
        }
        return result;
    }
}
