namespace JalvaTec;

/// <summary>
/// 폰으로 받은 매입 사진의 이력신고 QR로 읽은 품목 줄의 빈 이력번호를 채운다. QR 글자는 폰이 읽어 보낸 것을 쓰고,
/// 없으면 사진에서 직접 읽는다. 읽은 QR은 이력번호 스캔함에도 남긴다(원문 그대로).
/// 같은 공급자(사업자번호)의 QR만 쓰고, kg가 0.05 안으로 같은 줄이 하나일 때만 채운다 — 부위 이름이 맞는 줄을 먼저 본다.
/// </summary>
internal static class TraceAppFill
{
    /// <summary>메모에 붙일 한 줄(채운 것이 없고 QR도 없으면 "").</summary>
    public static string Apply(AppDb db, GeminiScanResult result, byte[]? photo, IReadOnlyList<string>? traceQr)
    {
        var raws = (traceQr ?? []).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        if (raws.Count == 0 && photo is { Length: > 0 })
        {
            try { raws = MeatTraceScans.DecodeImage(photo).Select(v => v.Value).ToList(); }
            catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException) { }
        }
        var docs = raws.Select(r => (Raw: r, Doc: TraceAppQr.TryParse(r))).Where(x => x.Doc != null).ToList();
        if (docs.Count == 0) return "";
        foreach (var (raw, _) in docs)
        {
            try { db.AddMeatTraceScan(raw, "QR(사진)", "폰 매입 사진", "폰"); }
            catch (ArgumentException) { }
        }
        var biz = new string((result.BizNo ?? "").Where(char.IsAsciiDigit).ToArray());
        var lines = docs.Where(x => biz.Length != 10 || x.Doc!.SupplierBiz == biz).SelectMany(x => x.Doc!.Lines).ToList();
        if (lines.Count == 0) return "이력신고 QR: 다른 공급자의 QR — 채우지 않음";
        var filled = 0;
        var used = new HashSet<GeminiScanLine>();
        foreach (var line in lines)
        {
            var open = result.Items.Where(i => !used.Contains(i) && Blank(i.TraceNo) && i.Kg is { } kg && Math.Abs(kg - line.Kg) <= 0.05m).ToList();
            var part = open.Where(i => line.PartName.Length > 0 && (i.Name + i.Spec).Replace(" ", "").Contains(line.PartName)).ToList();
            var pick = part.Count == 1 ? part[0] : open.Count == 1 ? open[0] : null;
            if (pick == null) continue;
            pick.TraceNo = line.Trace;
            used.Add(pick);
            filled++;
        }
        return filled == lines.Count ? $"이력신고 QR로 이력번호 {filled}줄 채움"
            : $"이력신고 QR {lines.Count}줄 중 {filled}줄 채움 — 나머지는 이력번호 스캔함에서 확인";
    }

    private static bool Blank(string trace) => string.IsNullOrWhiteSpace(trace) || trace.Trim() == "-";
}
