/*
 * Reconciles one supplier's same-day statement slips from the inbox against that day's
 * purchase-order lines, as a read-only report and a WinForms grid. ActiveSameDayStatements picks
 * the day's eligible slips from the database. IsDuplicateStatement checks an incoming slip against
 * that set, first by proof code and then by a canonical content key. Build totals each item's
 * quantity per slip and compares the totals with the ordered quantities. CreateGrid renders the
 * resulting Report. Nothing is cached between calls, so each call reads the database again.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 거래일 대사: 같은 거래처·같은 날의 정형 전표를 합산해 발주서 대비 "받음/안 옴"을 그리드로 보여 준다.
/// 저장 테이블 없음(읽기 전용 투영) — 순수 계산(Build)은 WinForms 무관·테스트 가능.
/// </summary>
internal static class TradeDayReconcile
{
    /// <summary>
    /// Invariant culture keeps comma grouping and a dot decimal on any OS locale; up to three
    /// decimals are kept and trailing zeros dropped, so 1234.5 gives "1,234.5" and 2.000 gives "2".
    /// </summary>
    public static string Fmt(decimal v)
        => v.ToString("#,0.###", CultureInfo.InvariantCulture);

    // 전표 본문(정규화) 키 — 공백·대소문자 무시.
    private static string Norm(string s) => new(((s ?? "")).Where(c => !char.IsWhiteSpace(c)).Select(char.ToLowerInvariant).ToArray());

    /// <summary>수신함 정형 거래명세표 전표 중 그날(payload.date) 것(Notice "수정 발행으로 대신함" 제외) — 대사 대상.</summary>
    internal static List<XdocInboxRow> ActiveSameDayStatements(AppDb db, string senderHash, string senderBiz,
        string senderName, DateTime date)
    {
        // Compared by plain string equality with the trimmed payload date, so a payload date
        // written without zero padding never matches.
        var dateKey = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var rows = db.GetXdocInboxBySender(senderHash, senderBiz, senderName);
        var list = new List<XdocInboxRow>();
        foreach (var r in rows)
        {
            if (r.Kind != "statement") continue;
            // Slips superseded by a corrected reissue are dropped, so a slip and its replacement
            // are not counted together.
            if (r.Notice == "수정 발행으로 대신함") continue;
            if (string.IsNullOrWhiteSpace(r.Payload)) continue;
            // 거래에 연결되지 않은 자동 수신 전표는 스캔 이력 행이 남아 있을 때만 대상.
            if (r.ScanId > 0 && r.TxId <= 0 && db.GetAutoScanItem(r.ScanId) == null)
                continue;
            // Rows with malformed JSON or no string date get "" here and so are never selected.
            if (PayloadDate(r.Payload) != dateKey)
                continue;
            list.Add(r);
        }
        return list;
    }

    /// <summary>전표 본문의 payload.date 값(없으면 "").</summary>
    internal static string PayloadDate(string payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            // Any non-string date value gives "", the same as a missing one.
            return doc.RootElement.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String
                ? (d.GetString() ?? "").Trim() : "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>payload root의 proofCode 문자열(없으면 "").</summary>
    internal static string PayloadProofCode(JsonElement root)
    {
        // A non-object root, a missing key or a non-string value all give "", which callers read
        // as "no proof code".
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("proofCode", out var pe) || pe.ValueKind != JsonValueKind.String)
            return "";
        return (pe.GetString() ?? "").Trim();
    }

    internal static string PayloadProofCode(string payloadJson)
    {
        // Blank and malformed payloads also give "", so a bad stored row never matches a real
        // code.
        if (string.IsNullOrWhiteSpace(payloadJson)) return "";
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            return PayloadProofCode(doc.RootElement);
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>전표 본문의 날짜·합계와 품목 줄(정규화된 이름|규격|단위|수량|단가|금액)을 합친 비교 키 —
    /// 두 전표가 같은 내용인지 비교하는 근거. 단위도 줄 문자열의 일부로 비교에 반영된다.</summary>
    internal static string CanonicalContentKey(JsonElement payload)
    {
        // An empty result means "not comparable", and IsDuplicateStatement then treats the slip as
        // not a duplicate.
        if (payload.ValueKind != JsonValueKind.Object) return "";
        var date = payload.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String
            ? (d.GetString() ?? "").Trim() : "";
        var total = payload.TryGetProperty("total", out var tm) && tm.ValueKind == JsonValueKind.Number
            && tm.TryGetDecimal(out var tv) ? tv : 0m;
        // Lines keep their array order in the key, so the same lines in a different order give
        // different keys.
        if (!payload.TryGetProperty("lines", out var la) || la.ValueKind != JsonValueKind.Array) return "";
        var ls = new List<string>();
        foreach (var l in la.EnumerateArray())
        {
            var name = l.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? Norm(n.GetString()) : "";
            var spec = l.TryGetProperty("spec", out var sp) && sp.ValueKind == JsonValueKind.String ? Norm(sp.GetString()) : "";
            var unit = l.TryGetProperty("unit", out var u) && u.ValueKind == JsonValueKind.String ? Norm(u.GetString()) : "";
            var qty = l.TryGetProperty("qty", out var qe) && qe.ValueKind == JsonValueKind.Number && qe.TryGetDecimal(out var qy) ? qy : 0m;
            var price = l.TryGetProperty("price", out var pe) && pe.ValueKind == JsonValueKind.Number && pe.TryGetDecimal(out var pr) ? pr : 0m;
            // A missing amount falls back to qty × price. For example, name " Apple ", spec "1kg",
            // unit "Box", qty 2 and price 1500 become "apple|1kg|box|2|1500|3000".
            var amt = l.TryGetProperty("amount", out var ae) && ae.ValueKind == JsonValueKind.Number && ae.TryGetDecimal(out var am) ? am : qty * price;
            ls.Add($"{name}|{spec}|{unit}|{qty.ToString("0.###", CultureInfo.InvariantCulture)}|{price.ToString("0.###", CultureInfo.InvariantCulture)}|{amt.ToString("0.###", CultureInfo.InvariantCulture)}");
        }
        if (ls.Count == 0) return "";
        // A missing or non-numeric total counts as 0, giving keys of the form date#0#line;line.
        return date + "#" + total.ToString("0.###", CultureInfo.InvariantCulture) + "#" + string.Join(";", ls);
    }

    /// <summary>중복 수신 판정: 같은 거래처의 같은 날(payload.date, 없으면 오늘) 대사 대상 전표 중
    /// 고유표시번호가 같거나 본문(각 줄의 단위 포함)이 완전히 같은 전표가 있는지.
    /// 수정 발행(replace)은 중복으로 보지 않고, 발행 정보가 있으면 고유표시번호만 비교한다.</summary>
    internal static bool IsDuplicateStatement(AppDb db, string peer, string senderBiz, string senderName, JsonElement payload, TradeIssue.Info? issue)
    {
        // A corrected reissue ("replace") is never reported as a duplicate, whatever it contains.
        if (payload.ValueKind != JsonValueKind.Object || (issue is not null && issue.Type == "replace")) return false;
        var date = payload.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String
            ? (d.GetString() ?? "").Trim() : "";
        // A missing or malformed date falls back to today, so such a slip is checked against
        // today's slips.
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iv))
            iv = DateTime.Today;
        var sameDay = ActiveSameDayStatements(db, peer, senderBiz, senderName, iv);
        if (sameDay.Count == 0) return false;
        // 고유표시번호(코드가 비지 않은 전표) 일치면 내용 비교 없이 중복
        var incomingProof = PayloadProofCode(payload);
        // Only a non-empty incoming code is compared, ignoring case; stored rows without a code
        // give "" and cannot match.
        if (incomingProof.Length > 0 && sameDay.Any(r =>
                string.Equals(PayloadProofCode(r.Payload), incomingProof, StringComparison.OrdinalIgnoreCase))) return true;
        // When issue information is present, a proof-code match is the only test and content is
        // not compared.
        if (issue is not null) return false;
        var key = CanonicalContentKey(payload);
        if (key.Length == 0) return false;
        foreach (var r in sameDay)
        {
            // Stored payloads that fail to parse are skipped rather than ending the check.
            try
            {
                using var doc = JsonDocument.Parse(r.Payload);
                if (CanonicalContentKey(doc.RootElement) == key) return true;
            }
            catch (JsonException) { }
        }
        return false;
    }

    /// <summary>같은 거래처·같은 날 전표가 2장 이상일 때 대사 결과를 계산한다(그 미만이면 null).</summary>
    public static Report? Build(AppDb db, string senderHash, string senderBiz, string senderName, DateTime date)
    {
        var statements = ActiveSameDayStatements(db, senderHash, senderBiz, senderName, date);
        // With fewer than two slips there is nothing to reconcile, so callers must handle null.
        if (statements.Count < 2) return null;
        var digits = ScanChecks.Digits(senderBiz);
        var suppliers = db.GetPartners(PartnerKind.Supplier, "");
        // A 10-digit business number is matched first, preferring an active partner and then any
        // partner with that number. Otherwise an active partner with the same trimmed name,
        // ignoring case, is used.
        var partner = digits.Length != 10 ? null
            : suppliers.FirstOrDefault(p => p.IsActive && ScanChecks.Digits(p.BusinessNumber) == digits)
              ?? suppliers.FirstOrDefault(p => ScanChecks.Digits(p.BusinessNumber) == digits);
        partner ??= suppliers.FirstOrDefault(p => p.IsActive
            && string.Equals(p.Name.Trim(), senderName.Trim(), StringComparison.OrdinalIgnoreCase));
        // Zero means no partner was found; Build then uses no PO lines and does no product
        // linking, so every slip line is keyed by name.
        var partnerId = partner?.Id ?? 0L;
        var products = db.GetProducts("").ToDictionary(p => p.Id);
        // Only PO lines for this partner and date that have a real product and a positive quantity
        // are used.
        var poLines = partnerId > 0
            ? db.GetPoLines(date.Date).Where(l => l.PartnerId == partnerId && l.ProductId > 0 && l.Qty.GetValueOrDefault() > 0m).ToList()
            : new List<PoLine>();
        var hasPo = poLines.Count > 0;
        // itemOrder fixes the row order: PO products first, then slip-only items in the order they
        // first appear.
        var itemOrder = new List<string>();
        var displayOf = new Dictionary<string, (string Name, string Unit)>(StringComparer.Ordinal);
        var orderedOf = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Each array has one slot per slip position i, so a slip that fails to parse still keeps
        // its column, holding zeros.
        var slipQtysOf = new Dictionary<string, decimal[]>(StringComparer.Ordinal);
        var keyByName = new Dictionary<string, string>(StringComparer.Ordinal);

        // Registers a key only once. The first caller's name and unit are shown, and later calls
        // with the same key only return it.
        string Ensure(string key, string name, string unit)
        {
            if (!displayOf.ContainsKey(key))
            {
                itemOrder.Add(key);
                displayOf[key] = (name, unit);
                slipQtysOf[key] = new decimal[statements.Count];
            }
            return key;
        }

        if (hasPo)
        {
            var aliases = db.GetPoVendorItems(partnerId).ToDictionary(v => v.ProductId, v => v.Alias);
            foreach (var line in poLines)
            {
                if (!products.TryGetValue(line.ProductId, out var product)) continue;
                var key = Ensure($"p:{product.Id}", product.Name.Trim(), product.Unit.Trim());
                // Several PO lines for the same product add up to one ordered quantity.
                orderedOf[key] = orderedOf.GetValueOrDefault(key) + line.Qty.GetValueOrDefault();
                // Names and aliases are normalized the same way as slip names. If two products
                // normalize to the same name, the later one overwrites the earlier.
                keyByName[Norm(product.Name)] = key;
                if (aliases.TryGetValue(product.Id, out var alias) && !string.IsNullOrWhiteSpace(alias))
                    keyByName[Norm(alias)] = key;
            }
        }

        for (var i = 0; i < statements.Count; i++)
        {
            try
            {
                using var doc = JsonDocument.Parse(statements[i].Payload);
                if (!doc.RootElement.TryGetProperty("lines", out var la) || la.ValueKind != JsonValueKind.Array) continue;
                foreach (var l in la.EnumerateArray())
                {
                    var name = l.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? (n.GetString() ?? "").Trim() : "";
                    var spec = l.TryGetProperty("spec", out var sp) && sp.ValueKind == JsonValueKind.String ? (sp.GetString() ?? "").Trim() : "";
                    var unit = l.TryGetProperty("unit", out var u) && u.ValueKind == JsonValueKind.String ? (u.GetString() ?? "").Trim() : "";
                    var code = l.TryGetProperty("code", out var ce) && ce.ValueKind == JsonValueKind.String ? (ce.GetString() ?? "").Trim() : "";
                    var qty = l.TryGetProperty("qty", out var qe) && qe.ValueKind == JsonValueKind.Number && qe.TryGetDecimal(out var qy) ? qy : 0m;
                    // Lines with no name or a zero quantity add nothing.
                    if (name.Length == 0 || qty == 0m) continue;
                    // A negative quantity is treated as a return. Returns skip product linking and
                    // get their own key, so they show as a separate row and do not lower the
                    // product's received total.
                    var isReturn = qty < 0m;
                    string key;
                    // Matching order: a linked product (unit from the slip if it has one), then a
                    // PO name or alias, then a name|spec|unit key. For example, "Apple 1", no spec
                    // and "Box" give "n:apple1||box".
                    if (!isReturn && partnerId > 0
                        && TradeLink.LinkedProductId(db, partnerId, code, name, spec) is long linkedId
                        && products.TryGetValue(linkedId, out var linked))
                        key = Ensure($"p:{linked.Id}", linked.Name.Trim(), unit.Length > 0 ? unit : linked.Unit.Trim());
                    else if (!isReturn && keyByName.TryGetValue(Norm(name), out var byName))
                        key = byName;
                    else
                        key = Ensure($"n:{Norm(name)}|{Norm(spec)}|{Norm(unit)}{(isReturn ? "|반품" : "")}",
                            isReturn ? name + "(반품)" : name, unit);
                    // Several lines for the same item in one slip add into the same slot.
                    slipQtysOf[key][i] += qty;
                }
            }
            catch (JsonException) { }
        }

        var rows = new List<Row>();
        foreach (var key in itemOrder)
        {
            var (itemName, itemUnit) = displayOf[key];
            var slipQtys = slipQtysOf[key];
            var received = slipQtys.Sum();
            var nonZero = slipQtys.Where(q => q != 0m).ToList();
            // When two or more slips are non-zero, every slip is listed, including zeros: [3,0,3]
            // with unit "Box" gives "3 + 0 + 3 = 6Box". A single non-zero slip shows only "6Box".
            var receivedText = nonZero.Count >= 2
                ? string.Join(" + ", slipQtys.Select(Fmt)) + " = " + Fmt(received) + itemUnit
                : Fmt(received) + itemUnit;
            if (hasPo)
            {
                // Items that appear only on slips get an ordered quantity of 0, which shows as
                // "0".
                var ordered = orderedOf.GetValueOrDefault(key);
                var orderedText = ordered != 0m ? Fmt(ordered) + itemUnit : "0";
                var diff = received - ordered;
                // Ordered 10 with slips 10 and 10 gives received 20 and diff "+10 · 중복 의심".
                // Ordered 5 with nothing received gives "-5" plus the unit and is not flagged.
                var suspect = received > ordered && received > 0m;
                var diffText = diff > 0m ? "+" + Fmt(diff) + itemUnit + " · 중복 의심"
                    : diff == 0m ? "딱 맞음" : Fmt(diff) + itemUnit;
                rows.Add(new Row(itemName, orderedText, receivedText, diffText, ordered, received, suspect));
            }
            else
            {
                // With no PO, a row is flagged when the same non-zero quantity appears in two or
                // more slips: [4,4] is flagged, [4,2] is not.
                var suspect = nonZero.GroupBy(q => q).Any(g => g.Count() >= 2);
                var diffText = suspect ? "같은 수량 겹침 · 중복 의심" : "";
                rows.Add(new Row(itemName, "", receivedText, diffText, 0m, received, suspect));
            }
        }
        // A matched partner's name comes first, then the sender name, then a generic label.
        var displayName = partner?.Name ?? (senderName.Length > 0 ? senderName : "거래처");
        return new Report(displayName, date.Date, statements.Count, hasPo, rows);
    }

    /// <summary>대사 계산 결과 — UI 비(非)의존(테스트 대상).
    /// SuspectDuplicate: 발주가 있으면 받은 수량이 주문 수량을 넘을 때, 없으면 같은 수량이 여러 전표에 반복될 때.</summary>
    internal sealed record Row(string ItemName, string OrderedText, string ReceivedText, string DiffText,
        decimal OrderedQty, decimal ReceivedQty, bool SuspectDuplicate);
    internal sealed record Report(string SenderName, DateTime Date, int StatementCount, bool HasPurchaseOrder,
        List<Row> Rows)
    {
        /// <summary>
        /// True if at least one row is flagged.
        /// </summary>
        public bool HasSuspect => Rows.Any(r => r.SuspectDuplicate);
    }

    /// <summary>대사 결과 그리드 생성.</summary>
    internal static DataGridView CreateGrid(Report report, int width = 620)
    {
        // For two slips the header reads 1차+2차; for more it reads as a range up to the slip count.
        var receivedHeader = report.StatementCount == 2 ? "받은 수량(1차+2차)" : $"받은 수량(1~{report.StatementCount}차)";
        // Height allows for between 1 and 6 rows: 10 rows give 30 + 26 × 6 = 186 pixels, and the
        // grid scrolls for the rest.
        var grid = new DataGridView
        {
            Width = width, Height = 30 + 26 * Math.Min(6, Math.Max(1, report.Rows.Count)),
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28, Margin = new Padding(0, 4, 0, 2), MultiSelect = false
        };
        grid.RowTemplate.Height = 26;
        grid.Columns.Add("Item", "품목");
        grid.Columns.Add("Ordered", "주문 수량");
        grid.Columns.Add("Received", receivedHeader);
        grid.Columns.Add("Diff", "차이");
        grid.Columns["Item"].FillWeight = 130f;
        grid.Columns["Ordered"].FillWeight = 80f;
        grid.Columns["Received"].FillWeight = 120f;
        grid.Columns["Diff"].FillWeight = 110f;
        foreach (var row in report.Rows)
        {
            // Values are passed in the same order as the four columns added above.
            var idx = grid.Rows.Add(row.ItemName, row.OrderedText, row.ReceivedText, row.DiffText);
            if (row.SuspectDuplicate)
                grid.Rows[idx].DefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        }
        // Clears the selection so no row starts out highlighted.
        grid.ClearSelection();
        return grid;
    }
}
