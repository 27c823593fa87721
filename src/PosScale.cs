namespace JalvaTec;

/// <summary>핸드터미널 저울 품목 처리 — 포스 저울 코드(6자리, 둘째 자리 '0').</summary>
internal static class PosScale
{
    /// <summary>저울 코드 판단: 6자리 숫자이고 둘째 자리가 '0'이며, 매입가·판매가가 모두 0이거나
    /// SALE_TYPE=2이면 저울 코드.</summary>
    public static bool IsScaleCode(string barcode, decimal buyPrice, decimal sellPrice, int saleType = 0)
    {
        string bc = (barcode ?? "").Trim();
        if (bc.Length == 6 && bc.All(char.IsDigit) && bc[1] == '0')
            return (buyPrice == 0 && sellPrice == 0) || saleType == 2;   // 특이기호=2 절대 저울(이름·조건 무관)
        return false;
    }

    /// <summary>대사 후보에서 저울 품목·폐지 품목 제외.</summary>
    public static List<PosItem> ForMatching(IEnumerable<PosItem> items)
        => items.Where(x => !x.IsScale && !x.IsRetired).ToList();

    /// <summary>숨김 목록(PosDuplicates.LoadHidden)에 있는 품목도 제외한 대사 후보.</summary>
    public static List<PosItem> ForMatching(IEnumerable<PosItem> items, AppDb db)
    {
        var hidden = PosDuplicates.LoadHidden(db);
        return items.Where(x => !x.IsScale && !x.IsRetired && !hidden.Contains(x.Barcode.Trim())).ToList();
    }

    /// <summary>저울 코드에 붙은 품목·종류 연결을 일괄 해제. 해제 내역은 설정에 누적(최대 200줄)해
    /// 다음 안내창(PosScaleNotice)에서 보여줌. 해제된 수 반환.</summary>
    public static int UnlinkScaleMaps(AppDb db)
    {
        var scale = db.GetPosItems().Where(x => x.IsScale).Select(x => x.Barcode.Trim()).ToHashSet(StringComparer.Ordinal);
        if (scale.Count == 0) return 0;
        var products = db.GetProducts().ToDictionary(p => p.Id);
        var notices = new List<string>();
        var productIds = db.GetPosItemMap().Where(kv => scale.Contains(kv.Value.Trim())).Select(kv => kv.Key).ToList();
        foreach (long pid in productIds)
            notices.Add((products.TryGetValue(pid, out var p) ? p.Name : $"품목 {pid}") + " ← " + db.GetPosItemMap()[pid]);
        if (productIds.Count > 0) db.DeletePosItemMaps(productIds);
        foreach (var kv in db.GetPosGroupMap().Where(kv => scale.Contains(kv.Value.Trim())).ToList())
        {
            db.DeletePosGroupMap(kv.Key);
            notices.Add($"'{kv.Key}' 종류 전체 ← {kv.Value}");
        }
        if (notices.Count > 0)
        {
            string cur = db.GetSetting(UnlinkNoticeKey, "");
            db.SaveSetting(UnlinkNoticeKey,
                string.Join("\n", (cur.Length > 0 ? cur.Split('\n') : Array.Empty<string>()).Concat(notices).Distinct().Take(200)));
        }
        // The count covers both item and group unlinks.
        return notices.Count;
    }

    internal const string UnlinkNoticeKey = "pos.scale_unlinked_notice";

    /// <summary>누적된 안내를 꺼내고 비움.</summary>
    public static string TakeUnlinkNotice(AppDb db)
    {
        string msg = db.GetSetting(UnlinkNoticeKey, "");
        // This is cleared only when something was stored, so each notice is shown once.
        if (msg.Length > 0) db.SaveSetting(UnlinkNoticeKey, "");
        return msg;
    }
}

/// <summary>저울 연결 해제 안내. 연결 해제는 PosScale.UnlinkScaleMaps.</summary>
internal static class PosScaleNotice
{
    internal static bool SuppressForTest;   // 테스트에서 실제 창을 띄우지 않음
    /// <summary>마지막으로 보여준 안내 문구(SuppressForTest면 창은 안 띄우되 이 값으로 검증).</summary>
    internal static string LastShownForTest = "";
    public static void ShowIfAny(IWin32Window owner, AppDb db)
    {
        string msg = PosScale.TakeUnlinkNotice(db);
        if (msg.Length == 0) return;
        // This is set before the suppress check so tests can read the text without a window.
        LastShownForTest = msg;
        if (SuppressForTest) return;
        string[] lines = msg.Split('\n');
        MessageBox.Show(owner,
            "저울 코드라 연결 해제됨 — 아래 품목은 포스 저울 상품(6자리, 가격 0원)에 연결돼 있어 연결을 풀었습니다.\n" +
            "저울 상품으로 매입을 보내면 단가가 틀어집니다. 일반 상품(박스·kg 코드)으로 다시 연결해 주세요.\n\n" +
            string.Join("\n", lines.Take(25)) + (lines.Length > 25 ? $"\n… 외 {lines.Length - 25}건" : ""),
            "📟 핸드터미널", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

/// <summary>핸드터미널 거래처(포스 SUPPLIER).</summary>
internal sealed record PosSupplier(long SupCode, string Name, string BizNo);

internal sealed record PosSyncResult(bool Ok, int Items, int Suppliers, string Message);
