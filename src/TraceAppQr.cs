/*
 * Parses a TRACEAPP QR string into a document of trace lines, matches each line against that day's
 * purchase ledger rows from the same supplier, and rechecks the user's picks before they are
 * applied. TryParse is all-or-nothing and yields a TraceAppDoc. Plan reads rows and lots from
 * AppDb and proposes one TraceAppPlan per QR line without saving anything. ValidatePicked reruns
 * Plan on current data and throws if the picks no longer agree or would push lot kg past the
 * purchase kg. Planning and validation share RowKg and the 0.05 kg tolerance, so both judge
 * weights the same way.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 이력신고 QR("TRACEAPP|사업자번호10|yyyyMMdd|본문")을 해석해 그날 같은 공급자의 매입 장부 줄과 대조한다.
/// 본문은 "P=이력|부위명|부위코드|kg^..." 형식과 "2.yyyy-MM-dd|이력|부위코드|kg|..." 형식을 인식한다.
/// </summary>
internal static class TraceAppQr
{
    /// <summary>공개 설명/도움말에 쓰는 종류 이름.</summary>
    public const string Kind = "이력신고 QR(추정 해석)";

    /// <summary>부위 코드 → 부위 이름.</summary>
    public static readonly IReadOnlyDictionary<string, string> PartNames = new Dictionary<string, string>
    {
        ["430425"] = "앞다리",
        ["430427"] = "삼겹",
        ["430428"] = "갈비",
        ["430443"] = "등뼈",
        ["430468"] = "목살",
        ["430421"] = "안심",
        ["430422"] = "등심",
        ["430426"] = "뒷다리",
        ["430461"] = "돈피"
    };
    /// <summary>
    /// Accepts only plain decimals with a point, read in the invariant culture, strictly between 0
    /// and 100000. For example "12.5" passes, while "1,200", "-3" and "0" fail.
    /// </summary>
    internal static bool Price(string s, out decimal kg)
    {
        return decimal.TryParse(s.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out kg)
            && kg > 0 && kg < 100000;
    }

    /// <summary>머리말과 본문을 엄격히 인식. 하나라도 어긋나면 전체 실패(일부 반영 없음).</summary>
    public static TraceAppDoc? TryParse(string raw)
    {
        // A part code must be exactly six ASCII digits.
        static bool Code(string t) => t.Length == 6 && t.All(char.IsAsciiDigit);
        static bool Trace(string u) => MeatManagementRules.TraceFormat(u);

        var text = raw.Trim();
        if (!text.StartsWith("TRACEAPP|", StringComparison.Ordinal)) return null;
        var parts = text.Split('|');
        if (parts.Length < 5) return null;
        var biz = parts[1].Trim();
        if (biz.Length != 10 || !biz.All(char.IsAsciiDigit)) return null;
        if (!DateTime.TryParseExact(parts[2].Trim(), "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date)) return null;
        var body = string.Join("|", parts.Skip(3)).Trim();
        var lines = new List<TraceAppLine>();
        if (body.StartsWith("P=", StringComparison.Ordinal))
        {
            // Entries are separated by '^', and each needs trace, name, code and kg. Extra fields
            // are tolerated only when blank, as with a trailing '|'. An empty entry, as from a
            // trailing '^', fails the whole parse.
            foreach (var entry in body[2..].Split('^'))
            {
                var f = entry.Split('|');
                if (f.Length < 4 || (f.Length > 4 && f.Skip(4).Any(x => x.Trim().Length > 0))) return null;
                var trace = f[0].Trim();
                var name = f[1].Trim();
                var code = f[2].Trim();
                if (!Trace(trace) || !Code(code) || !Price(f[3], out var q)) return null;
                // Line numbers are 1-based, in QR order. ValidatePicked uses them to detect
                // duplicate picks.
                lines.Add(new TraceAppLine(lines.Count + 1, trace, name, code, q));
            }
            return lines.Count == 0 ? null : new TraceAppDoc(biz, date, "형식1(P=)", lines);
        }
        if (body.StartsWith("2.", StringComparison.Ordinal))
        {
            var fields = body.Split('|');
            // The date after "2." must be valid but is discarded. The header date from parts[2] is
            // the one used.
            if (!DateTime.TryParseExact(fields[0][2..].Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return null;
            var tokens = fields.Skip(1).Select(x => x.Trim()).ToList();
            // Only one trailing empty token, from a final '|', is dropped. Any other blank token
            // fails a later check.
            if (tokens.Count > 0 && tokens[^1].Length == 0) tokens.RemoveAt(tokens.Count - 1);
            // The tokens are triples of trace, code and kg. Six tokens give two lines, and five
            // tokens reject the document.
            if (tokens.Count == 0 || tokens.Count % 3 != 0) return null;
            for (var i = 0; i < tokens.Count; i += 3)
            {
                if (!Trace(tokens[i]) || !Code(tokens[i + 1]) || !Price(tokens[i + 2], out var q)) return null;
                // Lines in this format have an empty part name, so SamePart is always false for
                // them and the split fallback can never match them.
                lines.Add(new TraceAppLine(lines.Count + 1, tokens[i], "", tokens[i + 1], q));
            }
            return new TraceAppDoc(biz, date, "형식2(2.)", lines);
        }
        return null;
    }

    /// <summary>매입 원장 kg. 정정본(Revision>0)은 보류 없이 확정된 것만 센다.</summary>
    private static decimal RowKg(MeatTradeRow r)
    {
        // A revised row counts only when it is confirmed and has no hold. Otherwise it contributes
        // 0 kg and cannot match any QR line.
        if (r.Detail.Revision > 0 && (r.Detail.Hold.Length > 0 || !r.Detail.Confirmed)) return 0;
        if (r.WeightKg > 0) return r.WeightKg;
        // Without a weight, Qty counts only when the unit is "kg". A row counted in boxes, for
        // example, yields 0.
        return r.Unit.Trim().Equals("kg", StringComparison.OrdinalIgnoreCase) ? r.Qty : 0;
    }

    /// <summary>text의 영숫자 토큰 중 이력번호와 똑같은 것이 있는지.</summary>
    internal static bool HasTrace(string text, string trace)
    {
        // Exact token equality means a trace of "A123" is not found in "A1234", but it is found in
        // "A123, B456".
        return Regex.Matches(text, "[A-Za-z0-9]+")
            .Cast<Match>().Any(m => m.Value == trace);
    }

    /// <summary>
    /// Spaces are removed from the joined name, spec and part before the ordinal containment test.
    /// An empty part name never matches.
    /// </summary>
    private static bool SamePart(MeatTradeRow row, TraceAppLine line) =>
        line.PartName.Length > 0
        && (row.Name + " " + row.Spec + " " + row.Detail.Part).Replace(" ", "")
            .Contains(line.PartName, StringComparison.Ordinal);

    /// <summary>
    /// 계획만(저장 없음). 같은 날·같은 공급자·같은 kg의 매입 줄이 하나면 대조한다. 맞는 줄이 없고
    /// 같은 부위 코드의 QR 줄이 여럿이면 그 합계 kg와 같은 매입 줄을 분할 그룹으로 넘기고(대조 필요),
    /// 후보가 0·2+건이거나 영수증 번호·부위가 맞지 않으면 대조 필요 사유를 단다.
    /// </summary>
    public static List<TraceAppPlan> Plan(AppDb db, TraceAppDoc doc)
    {
        // Only digits of the stored supplier number are compared, so "123-45-67890" matches
        // "1234567890".
        var rows = db.GetMeatTradeRows(doc.Date, doc.Date)
            .Where(r => r.Qty > 0 && new string(r.SupplierBiz.Where(char.IsAsciiDigit).ToArray()) == doc.SupplierBiz)
            .ToList();
        var lots = db.GetMeatLots();
        // Holds the item ids claimed by confident plans, so a later QR line with the same kg
        // cannot take the same row. Rows from plans that need review are not claimed.
        var used = new HashSet<long>();
        var plans = new List<TraceAppPlan>();
        foreach (var line in doc.Lines)
        {
            // Candidates are narrowed first to rows whose receipt trace matches, then to rows of
            // the same part. If neither narrows, every kg match is kept.
            var matched = rows.Where(r => !used.Contains(r.ItemId) && Math.Abs(RowKg(r) - line.Kg) <= 0.05m).ToList();
            var byTrace = matched.Where(r => HasTrace(r.TraceNo, line.Trace)).ToList();
            if (byTrace.Count > 0) matched = byTrace;
            else if (matched.Any(r => SamePart(r, line))) matched = matched.Where(r => SamePart(r, line)).ToList();
            var splitGroup = "";
            if (matched.Count == 0)
            {
                // This is the split fallback. All QR lines with this part code, this one included,
                // are summed; lines of 12.3 and 11.7 kg look for a 24.0 kg row of the same part.
                // The used set is ignored here.
                var sameOrder = doc.Lines.Where(l => l.PartCode == line.PartCode).ToArray();
                if (sameOrder.Length > 1)
                {
                    var sum = sameOrder.Sum(l => l.Kg);
                    matched = rows.Where(r => Math.Abs(RowKg(r) - sum) <= 0.05m && SamePart(r, line)).ToList();
                    if (matched.Count > 0) splitGroup = line.PartCode;
                }
            }
            if (matched.Count == 0)
                plans.Add(new TraceAppPlan(line, null, null,
                    rows.Count == 0 ? "그날 이 공급자 매입이 장부에 없음" : "같은 kg 매입 줄 없음 · 단위/실중량 확인")
                    { RequiresReview = true });
            else
            {
                // With several candidates no row is chosen, and the plan always requires review.
                var row = matched.Count == 1 ? matched[0] : null;
                var lot = row == null ? null : lots.FirstOrDefault(l => l.PurchaseItemId == row.ItemId && l.TraceNo == line.Trace);
                var review = splitGroup.Length > 0
                    || row == null
                    || (row.TraceNo.Length > 0 && !HasTrace(row.TraceNo, line.Trace))
                    || (!HasTrace(row.TraceNo, line.Trace) && !SamePart(row, line));
                // Warnings are checked in priority order: split, then ambiguity, then a different
                // receipt trace, then a part mismatch, before any confident action.
                var action = splitGroup.Length > 0 ? "⚠ 한 매입 줄의 여러 이력번호 배분 — 원본 대조 필요"
                    : row == null ? "⚠ 같은 kg 후보가 여러 개 — 매입 줄 선택 필요"
                    : row.TraceNo.Length > 0 && !HasTrace(row.TraceNo, line.Trace) ? "⚠ kg만 같음(영수증 번호 다름)"
                    : review ? "⚠ 부위/품목 확인 필요"
                    : lot != null ? "이미 로트 있음 — 연결만" : HasTrace(row.TraceNo, line.Trace) ? "영수증 번호·kg 같음" : "kg·부위 같음(영수증 번호 없음)";
                if (row != null && !review) used.Add(row.ItemId);
                plans.Add(new TraceAppPlan(line, row, lot, action)
                { Candidates = matched, RequiresReview = review, SplitGroup = splitGroup });
            }
        }
        return plans;
    }

    /// <summary>반영 직전 재검증: QR 파싱 결과·후보 kg|이력번호|품목, 그리고 기존 로트와의 합이
    /// 매입 kg를 넘지 않는지까지 다시 확인해 계획-적용 사이의 변경(매입 삭제·재고처리 등)으로
    /// "매입은 줄지 않는데 로트만 늘어나" 재고가 부풀려지지 않게 한다.</summary>
    internal static void ValidatePicked(AppDb db, TraceAppDoc doc, IReadOnlyList<TraceAppPlan> picked)
    {
        // Every pick must report CanApply, and no QR line may be picked twice.
        if (picked.Count == 0 || picked.Any(p => !p.CanApply)
            || picked.Select(p => p.Line.No).Distinct().Count() != picked.Count)
            throw new ArgumentException("맞는 매입 행을 고르고, 경고 줄은 원본 대조 사유를 적은 뒤 확인하세요.");
        // Replanning on current data catches rows or lots that changed after the first plan.
        var plans = Plan(db, doc);
        foreach (var p in picked)
        {
            var d = plans.SingleOrDefault(n => n.Line == p.Line);
            var r = d == null ? null : d.Candidates.SingleOrDefault(x => x.ItemId == p.Row.ItemId);
            // Each picked row must still be a candidate equal to the fresh one, with the same
            // split group. A plan needing review requires a reason of at least 5 non-blank-edge
            // characters.
            if (r == null || r != p.Row || d.SplitGroup != p.SplitGroup
                || d.RequiresReview && p.ReviewReason.Trim().Length < 5)
                throw new InvalidOperationException("매입 줄이나 대조 결과가 바뀌었습니다. 새로고침한 뒤 다시 대조하세요.");
        }
        // 분할: 같은 부위 코드의 QR 줄 전체를 한 매입 줄에 대응해 고르고, 그 합계 kg가 매입 kg와 같은
        // 경우만 허용한다.
        foreach (var g in picked.Where(p => p.SplitGroup.Length > 0).GroupBy(p => p.SplitGroup))
        {
            // A split group must pick every QR line of its part code, all onto one row, with the
            // kg sum within 0.05 of that row's kg.
            var whole = doc.Lines.Where(l => l.PartCode == g.Key).ToArray();
            if (g.Count() != whole.Length
                || g.Select(p => p.Row.ItemId).Distinct().Count() != 1
                || Math.Abs(g.Sum(p => p.Line.Kg) - RowKg(g.First().Row)) > 0.05m)
                throw new InvalidOperationException("분할 QR은 이력번호별 배분과 전체 kg를 함께 확인해야 합니다. 매입 금액·수량은 바꾸지 않습니다.");
        }
        // 기존 로트 합 + 이번에 새로 넣을 줄이 매입 kg(허용 0.05kg)를 넘지 않는지 확인한다.
        var lots = db.GetMeatLots();
        // For each purchase row, an existing lot with the same trace must agree in kg within 0.05,
        // and only traces without a lot add new kg.
        foreach (var g in picked.GroupBy(p => p.Row.ItemId))
        {
            var row = g.First().Row;
            var existing = lots.Where(l => l.PurchaseItemId == row.ItemId).ToArray();
            foreach (var p in g)
            {
                var add = existing.FirstOrDefault(l => l.TraceNo == p.Line.Trace);
                if (add != null && Math.Abs(add.InKg - p.Line.Kg) > 0.05m)
                    throw new InvalidOperationException("기존 로트의 중량과 QR이 다릅니다. 로트에서 원본을 대조한 뒤 수정하세요.");
            }
            var incoming = g.Where(p => !existing.Any(l => l.TraceNo == p.Line.Trace)).Sum(p => p.Line.Kg);
            // A row with 30 kg and 18 kg of existing lots accepts 12.04 kg incoming, a total of
            // 30.04, but rejects 12.1 kg, a total of 30.1 that exceeds 30.05.
            if (RowKg(row) <= 0 || existing.Sum(l => l.InKg) + incoming > RowKg(row) + 0.05m)
                throw new InvalidOperationException("확인된 매입 kg보다 로트 배분이 큽니다. 단위·실중량·기존 로트를 확인하세요.");
        }
    }
}
