/*
 * Builds render data and a page image from a received statement's JSON payload. It also compares a
 * revised statement's lines with the purchase that was saved from the earlier version, and drives
 * the edit form that applies a revision or a cancellation. BuildRevisionPlan finds the original
 * purchase through FindSavedPurchase and reads the new and saved payloads through PayLines. It
 * pairs lines by sets of normalised keys and marks each row Kept, Changed, Added or Removed.
 * BuildChangedSideBySide turns that plan into text rows for CreateChangedLinesGrid. MakeFixForm
 * opens the form, and FinishFix records the outcome under the name from FixFileName once the
 * dialog returns OK.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

internal static partial class TradeLink
{
    #region fix form / changed-lines widget

    /// <summary>
    /// A blank payload is parsed as "{}", which gives an empty statement dated today under the
    /// sender's name. Line items are capped at LinesMax. When amount reads as zero it becomes qty ×
    /// price, so qty 3 at price 1,500 gives 4,500.
    /// </summary>
    internal static StatementRenderData RenderDataFromPayload(string payloadJson, string senderName, string senderBiz, string qrLabel = "📨 바로장부로 받음", string qrCaption = "발신처 사업자번호를 서버가 확인했습니다")
    {
        string summary;
        using (var payload = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson))
        {
            var root = payload.RootElement;
            // Supplier and buyer are used only when they are JSON objects. Otherwise
            // default(JsonElement) is what Str receives for their fields.
            var supplierEl = root.TryGetProperty("supplier", out var s) && s.ValueKind == JsonValueKind.Object ? s : default;
            var buyerEl = root.TryGetProperty("buyer", out var b2) && b2.ValueKind == JsonValueKind.Object ? b2 : default;
            var lines = new List<TransactionLine>();
            if (root.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                foreach (var l in linesEl.EnumerateArray().Take(LinesMax))
                {
                    var qty = Num(l, "qty"); var price = Num(l, "price"); var amount = Num(l, "amount");
                    lines.Add(new TransactionLine(0, "", Str(l, "name").Trim(), Str(l, "origin"), Str(l, "spec"), Str(l, "unit"), qty, price, amount == 0 ? qty * price : amount,
                        "", Str(l, "grade"), 0, 0m, 0m, "", 0, "", Str(l, "corner").Trim(), null));
                }
            // 받은 명세서의 줄별 품목 VAT(있으면) — 줄 수가 맞을 때만 줄마다 붙인다(품명·수량·금액은 받은 줄 값으로).
            var payVats = PayloadLineVats(root);
            Dictionary<(long, string, decimal, decimal), LineVat>? vatByKey = null;
            Dictionary<TransactionLine, LineVat>? vatByLine = null;
            // VATs are attached only when their count equals the number of lines kept after the
            // LinesMax cap. Each copy takes its name, quantity and amount from the received line
            // at the same index.
            if (payVats != null && payVats.Count == lines.Count)
            {
                vatByKey = new();
                // Reference equality keeps two identical record lines as separate keys. The
                // key-based map uses TryAdd, so the first line wins when two lines share a KeyOf
                // key.
                vatByLine = new Dictionary<TransactionLine, LineVat>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
                for (var i = 0; i < lines.Count; i++)
                {
                    var fixed_ = payVats[i] with { ProductName = lines[i].ProductName.Trim(), Quantity = lines[i].Quantity, Amount = lines[i].Amount };
                    vatByKey.TryAdd(LineVat.KeyOf(lines[i]), fixed_);
                    vatByLine[lines[i]] = fixed_;
                }
            }
            // Only an exact yyyy-MM-dd date is accepted. Anything else falls back to today.
            var date = DateTime.TryParseExact(Str(root, "date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? dt : DateTime.Today;
            var hasBalance = root.TryGetProperty("balance", out var balEl) && balEl.ValueKind == JsonValueKind.Object;
            // The payload's supplier name wins when it is not blank. Otherwise the caller's sender
            // name is used.
            var sellerName = Str(supplierEl, "name").Trim().Length > 0 ? Str(supplierEl, "name").Trim() : senderName;
            // The summary is what the QR encodes. For example, three lines totalling 12000 read "…
            // 3품목 12,000원 (바로장부로 받음)".
            summary = $"거래명세서 {date:yyyy-MM-dd} {sellerName} {lines.Count}품목 {lines.Sum(x => x.Amount):#,0}원 (바로장부로 받음)";
            // Only a value with exactly 10 digits is reformatted as a business number. Any other
            // value is shown as received.
            string Biz(string raw) { var d = ScanChecks.Digits(raw); return d.Length == 10 ? InputFormat.BusinessNumber(d) : raw; }
            // The supplier business number prefers the non-empty senderBiz argument over the
            // payload's own "biz".
            return new StatementRenderData
            {
                Supplier = new StatementParty(sellerName, Biz(senderBiz.Length > 0 ? senderBiz : Str(supplierEl, "biz")),
                    Str(supplierEl, "rep"), Str(supplierEl, "phone"), "", Str(supplierEl, "address"), Str(supplierEl, "bizType"), Str(supplierEl, "bizItem")),
                Customer = new StatementParty(Str(buyerEl, "name"), Biz(Str(buyerEl, "biz")), "", "", "", "", "", ""),
                IssueDate = date, PrintTime = date,
                Items = StatementTemplates.OrderByCorner(lines),
                LineVats = vatByKey, ItemVats = vatByLine,
                PrevBalance = hasBalance ? Num(balEl, "prev") : 0, Paid = hasBalance ? Num(balEl, "paid") : 0, Discount = hasBalance ? Num(balEl, "discount") : 0,
                ShowBalance = hasBalance,
                DrawQr = (g, r) => QrRender.Draw(g, r, summary),
                QrLabel = qrLabel,
                QrCaption = qrCaption,
                ProofCode = Str(root, "proofCode"),
                AddonTopLine = Str(root, "addTop"),
                DayCombinedQtyLine = Str(root, "daySum"),
            };
        }
    }

    // 받은 명세서를 명세서 양식 그림 한 장으로 그린다(여러 쪽이면 이어 붙임).
    internal static Bitmap RenderStatementLook(AppDb db, string payloadJson, string senderName, string senderBiz, out int pages, string? qrLabel = null, string? qrCaption = null)
    {
        // With no label, the method's default label and caption are used. With a label, a null
        // caption becomes an empty string.
        var data = qrLabel == null
            ? RenderDataFromPayload(payloadJson, senderName, senderBiz)
            : RenderDataFromPayload(payloadJson, senderName, senderBiz, qrLabel, qrCaption ?? "");
        // At most five rendered pages are compacted and kept, so pages ranges over 0–5.
        var raw = StatementPrintForm.RenderDataPages(db, data);
        var list = new List<Bitmap>();
        // The finally block disposes every raw page and whatever is still in list, so a bitmap
        // that is returned must not remain in either.
        try
        {
            list.AddRange(raw.Take(5)
                .Select(p => StatementPrintForm.CompactForPdf(p, false)));
            pages = list.Count;
            if (list.Count == 1)
            {
                var only = list[0];
                // Clearing the list before returning keeps the single page out of the finally
                // disposal.
                list.Clear();
                return only;
            }
            return StackPages(list);
        }
        finally
        {
            foreach (var p in raw.Concat(list)) p.Dispose();
        }
    }

    /// <summary>
    /// Pairs with ParseFixFileName. An id of 42 becomes the prefix followed by "42" in invariant
    /// digits.
    /// </summary>
    public static string FixFileName(long inboxId) => FixFilePrefix + inboxId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static long ParseFixFileName(string? fileName)
    {
        // Returns 0 for null or a foreign prefix. NumberStyles.None also rejects signs, spaces and
        // separators, and overflow fails the parse, returning 0 as well.
        if (fileName == null || !fileName.StartsWith(FixFilePrefix, StringComparison.Ordinal)) return 0;
        return long.TryParse(fileName.AsSpan(FixFilePrefix.Length), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : 0;
    }

    /// <summary>
    /// First trusts row.TxId, but only if it still loads as a purchase. Otherwise it follows a
    /// saved scan item to its image path, the receipt file and that file's transaction, which must
    /// also be a purchase. Returns 0 when nothing matches.
    /// </summary>
    internal static long FindSavedPurchase(AppDb db, XdocInboxRow row)
    {
        if (row.TxId > 0)
        {
            var saved = db.GetTransaction(row.TxId);
            if (saved?.Kind == TransactionKind.Purchase) return row.TxId;
        }
        // Failures on the scan route are swallowed and lead to 0. The TxId lookup above runs
        // outside this guard.
        try
        {
            if (row.ScanId > 0)
            {
                var item = db.GetAutoScanItem(row.ScanId);
                if (item?.Status == "저장완료" && item.ImagePath.Length > 0)
                {
                    var file = db.FindReceiptFileByPath(item.ImagePath);
                    if (file?.TransactionId is > 0)
                    {
                        var saved = db.GetTransaction(file.TransactionId);
                        if (saved?.Kind == TransactionKind.Purchase) return file.TransactionId;
                    }
                }
            }
        }
        catch (Exception) { }
        return 0;
    }

    // 수정판을 받으면 원래 매입에 파일 한 장으로 붙인다(그림이 없으면 글로 저장).
    private static void AttachRevisionImage(AppDb db, XdocInboxRow row, (byte[] Bytes, string Ext)? image, string text, string senderName, decimal total, int rev)
    {
        // Nothing is attached when no saved purchase is found. The image bytes are stored with
        // their extension; without an image, the text is stored as a UTF-8 .txt file. The file is
        // linked to the purchase and labelled with the revision number. Any error is swallowed.
        try
        {
            var txId = FindSavedPurchase(db, row);
            if (txId <= 0) return;
            var path = image is { } f ? ReceiptArchiveService.SaveBytes(f.Bytes, f.Ext) : ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(text), ".txt");
            db.SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "xdoc_revision", senderName, total, path, Path.GetFileName(path), txId, $"📨 수정한 명세서({rev}번째 판)"));
        }
        catch (Exception) { }
    }

    /// <summary>payload의 품목 줄(최대 LinesMax줄). 금액이 없으면 수량×단가.</summary>
    private static List<PayLine> PayLines(string json)
    {
        var list = new List<PayLine>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            // Invalid JSON is caught and yields an empty list. Every text field is trimmed here,
            // while RenderDataFromPayload trims only name and corner.
            using var d = JsonDocument.Parse(json);
            if (d.RootElement.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
                foreach (var li in lines.EnumerateArray().Take(LinesMax))
                {
                    var qty = Num(li, "qty"); var price = Num(li, "price"); var amount = Num(li, "amount");
                    list.Add(new PayLine(Str(li, "name").Trim(), Str(li, "spec").Trim(), Str(li, "unit").Trim(),
                        Str(li, "origin").Trim(), Str(li, "grade").Trim(), Str(li, "corner").Trim(), qty, price, amount == 0 ? qty * price : amount, Str(li, "code").Trim()));
                }
        }
        catch (JsonException) { }
        return list;
    }

    // 품명+규격+단위·품명 키 — 지난 명세서와 새 게 같은 품목인지 찾는 짝.
    private static string NormKey(string s) => new((s ?? "").Where(c => !char.IsWhiteSpace(c)).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Whitespace is dropped and letters are lower-cased, so "Apple Box", " 10 kg", "EA" becomes
    /// "applebox|10kg|ea".
    /// </summary>
    private static string FullKey(string name, string spec, string unit) => $"{NormKey(name)}|{NormKey(spec)}|{NormKey(unit)}";
    /// <summary>
    /// The "n:" prefix keeps name-only keys distinct from full keys held in the same anchor set.
    /// </summary>
    private static string NameKey(string name) => "n:" + NormKey(name);

    /// <summary>수정판 줄을 원래 매입 줄과 맞춘 플랜을 만든다. 실패 사유는 error.</summary>
    internal static RevisionPlan? BuildRevisionPlan(AppDb db, XdocInboxRow row, out string error)
    {
        error = "";
        // The plan fails, with a user-facing error, when the purchase is gone or the new payload
        // has no lines.
        var originalTxId = FindSavedPurchase(db, row);
        var original = originalTxId > 0 ? db.GetTransaction(originalTxId) : null;
        if (original == null)
        {
            error = "원래 매입을 찾지 못했습니다 — 이미 삭제했을 수 있습니다. 매입원장에서 직접 확인해 주세요.";
            return null;
        }
        var payLines = PayLines(row.Payload);
        if (payLines.Count == 0)
        {
            error = "수정 명세서에 품목이 없습니다.";
            return null;
        }
        // Old lines come from the payload the purchase was saved from. Each original line starts
        // with its own full and name keys as anchors.
        var oldLines = PayLines(row.SavedPayload);
        // 키 모음: 줄 수가 같으면 i번째 원래 줄 ↔ i번째 지난 명세서 줄,
        // 다르면 품명이나 별칭으로 짝짓는다.
        var anchors = original.Lines
            .Select(l => new HashSet<string>(StringComparer.Ordinal) { FullKey(l.ProductName, l.Spec, l.Unit), NameKey(l.ProductName) })
            .ToList();
        // When the counts match, line i and old line i are paired by position, so duplicate
        // products still map one to one.
        if (oldLines.Count == original.Lines.Count)
        {
            // 양식 유지 수정 — 줄 i == 지난 줄 i 라고 확정한다(값이 같은 품목이 여럿이어도 값 일치로 찾지 않는다).
            for (var i = 0; i < oldLines.Count; i++)
            {
                anchors[i].Add(FullKey(oldLines[i].Name, oldLines[i].Spec, oldLines[i].Unit));
                anchors[i].Add(NameKey(oldLines[i].Name));
            }
        }
        else
        foreach (var o in oldLines)
        {
            var oldAlias = LinkedProductId(db, original.PartnerId, o.Code, o.Name, o.Spec);
            // With differing counts, an old line attaches to the first original line with the same
            // normalised name or the same aliased product id. Several old lines can add keys to
            // the same original line.
            var hit = original.Lines.FindIndex(l => NormKey(l.ProductName) == NormKey(o.Name) || (oldAlias != null && l.ProductId == oldAlias));
            if (hit >= 0)
            {
                anchors[hit].Add(FullKey(o.Name, o.Spec, o.Unit));
                anchors[hit].Add(NameKey(o.Name));
            }
        }
        // Each original line can be claimed by only one new line. FirstUnused returns the lowest
        // unclaimed index that passes the test, or -1.
        var used = new bool[original.Lines.Count];
        int FirstUnused(Func<int, bool> match)
        {
            for (var x = 0; x < used.Length; x++)
                if (!used[x] && match(x)) return x;
            return -1;
        }
        // Products are loaded only if some new line ends up unmatched.
        var products = new Lazy<List<Product>>(() => db.GetProducts());
        var rows = new List<RevisionRow>();
        foreach (var p in payLines)
        {
            var full = FullKey(p.Name, p.Spec, p.Unit);
            var nameKey = NameKey(p.Name);
            // 같은 사업자와 이미 잇기로 한 품목은 이름이 달라도 같은 품목이다
            var i = FirstUnused(x => original.Lines[x].ProductId > 0 &&
                anchors[x].Contains(full) && original.Lines[x].ProductId == LinkedProductId(db, original.PartnerId, p.Code, p.Name, p.Spec));
            // 같은 사업자의 예전 개별 매입 줄에서 방금 품명+규격과 정확히 같은 걸 이어받는다.
            if (i < 0)
            {
                var link = FindItemLink(db, original.PartnerId, p.Code, p.Name, p.Spec);
                if (link is { } found)
                    i = FirstUnused(x => original.Lines[x].ProductId > 0 && original.Lines[x].ProductId == found.ProductId);
            }
            // The third test uses the full key, or the name key only for lines that already carry
            // a product id.
            if (i < 0) i = FirstUnused(x => anchors[x].Contains(full) || (original.Lines[x].ProductId > 0 && anchors[x].Contains(nameKey)));
            // 그래도 못 찾으면 이 사업자의 별칭(예전에 잇기로 확인한 품목)을 찾는다
            if (i < 0)
            {
                var aliasId = LinkedProductId(db, original.PartnerId, p.Code, p.Name, p.Spec);
                if (aliasId != null) i = FirstUnused(x => original.Lines[x].ProductId == aliasId);
            }
            if (i >= 0)
            {
                // A matched line keeps its other fields and takes the new quantity, price and
                // amount. Commission is recomputed from the rate, so 50,000 at rate 3 gives 1,500.
                used[i] = true;
                var before = original.Lines[i];
                var after = before with
                {
                    Quantity = p.Qty,
                    UnitPrice = p.Price,
                    Amount = p.Amount,
                    CommissionAmount = p.Amount * before.CommissionRate / 100m,
                };
                // Only quantity, unit price or amount count as changes. A Kept row carries the
                // untouched original line.
                var changed = before.Quantity != p.Qty || before.UnitPrice != p.Price || before.Amount != p.Amount;
                rows.Add(new RevisionRow(changed ? RevisionChange.Changed : RevisionChange.Kept, changed ? after : before, before, i));
                continue;
            }
            // 이어 둔 품목이나 같은 코드·품명의 품목이 있으면 그 품목으로 붙인다(없으면 만들지 않음).
            var p2 = LinkedProductId(db, original.PartnerId, p.Code, p.Name, p.Spec) is { } linkId
                ? products.Value.FirstOrDefault(x => x.Id == linkId)
                : products.Value.FirstOrDefault(x =>
                        (!string.IsNullOrWhiteSpace(p.Code) && string.Equals(x.Code, p.Code, StringComparison.OrdinalIgnoreCase)) ||
                        (string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Spec, p.Spec, StringComparison.Ordinal)));
            // For example, grade "A" with no corner gives "등급 A", and both present give "등급 A · 코너
            // …".
            var detail = string.Join(" · ", new[] { p.Grade.Length > 0 ? "등급 " + p.Grade : "", p.Corner.Length > 0 ? "코너 " + p.Corner : "" }.Where(x => x.Length > 0));
            // An Added line with no product found has id 0, the payload name and unit "개" if none
            // is given. It has no Before line and index -1.
            rows.Add(new RevisionRow(RevisionChange.Added, new TransactionLine(
                p2?.Id ?? 0, p2?.Code ?? "", p2?.Name ?? p.Name,
                p.Origin.Length > 0 ? p.Origin : (p2?.Origin ?? ""), p.Spec, p.Unit.Length > 0 ? p.Unit : (p2?.Unit ?? "개"),
                p.Qty, p.Price, p.Amount, detail, p.Grade), null, -1));
        }
        // Original lines that nothing claimed are listed as Removed, after all new lines.
        for (var i = 0; i < used.Length; i++)
            if (!used[i]) rows.Add(new RevisionRow(RevisionChange.Removed, original.Lines[i], original.Lines[i], i));
        DateTime? moved = null;
        try
        {
            using var d = JsonDocument.Parse(row.Payload);
            // A moved date is set only when the payload date parses and differs from the purchase
            // date. Invalid JSON leaves it null.
            if (DateTime.TryParseExact(Str(d.RootElement, "date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dt) && dt.Date != original.Date.Date)
                moved = dt.Date;
        }
        catch (JsonException) { }
        // The new total skips Removed rows. For example, Kept 10,000 + Changed 12,000 + Removed
        // 5,000 gives 22,000.
        return new RevisionPlan(row.Id, originalTxId, row.SenderName, row.Rev, original, moved,
            rows, rows.Where(r => r.Change != RevisionChange.Removed).Sum(r => r.Line.Amount));
    }

    /// <summary>수정 명세서 달라진 줄 나란히 표 요약. heading: 보낸 곳 · 합계 요약.</summary>
    internal static List<DiffSummaryLine> BuildChangedSideBySide(AppDb db, long inboxId, out string heading)
    {
        heading = "";
        var row = db.GetXdocInboxById(inboxId);
        // A missing row, a cancellation or a failed plan returns an empty list with a blank
        // heading. The plan's error text is discarded.
        if (row == null || row.Kind == "cancel") return [];
        var plan = BuildRevisionPlan(db, row, out _);
        if (plan == null) return [];
        heading = $"{plan.SenderName} · 수정된 명세서 달라진 줄 (합계 {UiHelpers.Money(plan.OldTotal)}원 → {UiHelpers.Money(plan.NewTotal)}원)";
        var lines = new List<DiffSummaryLine>();
        foreach (var r in plan.Rows.Where(r => r.Change != RevisionChange.Kept))
        {
            switch (r.Change)
            {
                case RevisionChange.Changed:
                {
                    var before = r.Before!;
                    var after = r.Line;
                    var unit = after.Unit;
                    var qtyChanged = before.Quantity != after.Quantity;
                    // When only the price changed, the text reads "5kg (단가 3,000)". When both
                    // changed, it reads "6kg · 단가 3,200". When only the quantity changed, it reads
                    // "6kg".
                    var priceChanged = before.UnitPrice != after.UnitPrice;
                    // 단가만 바뀌었으면 수량 뒤 괄호에 단가를, 수량도 바뀌었으면 단가를 뒤에 덧붙인다
                    var beforeText = priceChanged && !qtyChanged
                        ? $"{before.Quantity:#,0.##}{unit} (단가 {before.UnitPrice:#,0})"
                        : $"{before.Quantity:#,0.##}{unit}" + (priceChanged ? $" · 단가 {before.UnitPrice:#,0}" : "");
                    var afterText = priceChanged && !qtyChanged
                        ? $"{after.Quantity:#,0.##}{unit} (단가 {after.UnitPrice:#,0})"
                        : $"{after.Quantity:#,0.##}{unit}" + (priceChanged ? $" · 단가 {after.UnitPrice:#,0}" : "");
                    // The note prefers the quantity change, then the price change, and otherwise
                    // describes an amount-only change, such as "사과 5 → 6".
                    var note = qtyChanged
                        ? $"{after.ProductName} {before.Quantity:#,0.##} → {after.Quantity:#,0.##}"
                        : priceChanged
                            ? $"{after.ProductName} 단가 {before.UnitPrice:#,0} → {after.UnitPrice:#,0}"
                            : $"{after.ProductName} 금액 {before.Amount:#,0} → {after.Amount:#,0}";
                    lines.Add(new DiffSummaryLine(after.ProductName, beforeText, afterText, note));
                    break;
                }
                case RevisionChange.Added:
                {
                    var a = r.Line;
                    lines.Add(new DiffSummaryLine(a.ProductName, "(없음)", $"{a.Quantity:#,0.##}{a.Unit}", $"{a.ProductName} {a.Quantity:#,0.##} 추가"));
                    break;
                }
                case RevisionChange.Removed:
                {
                    var k = r.Line;
                    lines.Add(new DiffSummaryLine(k.ProductName, $"{k.Quantity:#,0.##}{k.Unit}", "(빠짐)", $"{k.ProductName} 빠짐"));
                    break;
                }
            }
        }
        return lines;
    }


    /// <summary>'바뀐 줄만' 나란히 표 — 앞 매입 칸 / 새 명세서 칸.</summary>
    internal static DataGridView CreateChangedLinesGrid(IReadOnlyList<DiffSummaryLine> lines, int width = 620)
    {
        // The row count used for sizing is clamped to 1–6. Zero lines give a height of 56, and ten
        // lines give 186 with scrolling for the rest.
        var grid = new DataGridView
        {
            Width = width,
            Height = 30 + 26 * Math.Min(6, Math.Max(1, lines.Count)),
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28,
            Margin = new Padding(0, 4, 0, 2),
            MultiSelect = false,
        };
        grid.RowTemplate.Height = 26;
        grid.Columns.Add("Item", "품목");
        grid.Columns.Add("Before", "앞 매입");
        grid.Columns.Add("After", "새 명세서");
        grid.Columns.Add("Note", "바뀐 내용");
        // The fill weights split the width 120:90:90:140, so the item and note columns get the
        // most room.
        grid.Columns["Item"].FillWeight = 120;
        grid.Columns["Before"].FillWeight = 90;
        grid.Columns["After"].FillWeight = 90;
        grid.Columns["Note"].FillWeight = 140;
        foreach (var l in lines)
            grid.Rows.Add(l.ItemName, l.BeforeText, l.AfterText, l.NoteText);
        // Clearing the selection leaves no row highlighted when the grid first shows.
        grid.ClearSelection();
        return grid;
    }

    internal static TransactionEditForm? MakeFixForm(AppDb db, long inboxId, out string error)
    {
        error = "";
        var row = db.GetXdocInboxById(inboxId);
        // Each failure returns null with a message meant for the user.
        if (row == null) { error = "받은 명세서 기록을 찾지 못했습니다."; return null; }
        var savedId = FindSavedPurchase(db, row);
        var saved = savedId > 0 ? db.GetTransaction(savedId) : null;
        if (saved == null) { error = "원래 매입을 찾지 못했습니다 — 이미 삭제했을 수 있습니다. 매입원장에서 직접 확인해 주세요."; return null; }
        // A cancellation opens the purchase in cancel mode and needs no revision plan.
        if (row.Kind == "cancel")
        {
            var f = new TransactionEditForm(db, TransactionKind.Purchase, saved, null);
            f.ShowTradeCancel(row.SenderName);
            return f;
        }
        // When the plan fails, the error from BuildRevisionPlan is passed up unchanged.
        var plan = BuildRevisionPlan(db, row, out error);
        if (plan == null) return null;
        var fixForm = new TransactionEditForm(db, TransactionKind.Purchase, saved, null);
        fixForm.ShowTradeRevision(plan);
        return fixForm;
    }

    internal static string FinishFix(AppDb db, long inboxId, TransactionEditForm form, DialogResult result)
    {
        // Anything other than OK records nothing and returns an empty message.
        if (result != DialogResult.OK) return "";
        var fileName = FixFileName(inboxId);
        if (form.TradeDeleted)
        {
            // The deletion is logged with a month-day time stamp against the inbox file name.
            db.MarkTelegramInboxProcessed(fileName, $"취소된 명세서의 매입을 지움 ({DateTime.Now:MM-dd HH:mm})");
            return "매입을 삭제했습니다(휴지통에서 30일 안에 복원할 수 있습니다).";
        }
        // A revision is recorded only when the form applied it and reports a saved transaction id.
        // The revision is marked applied before the inbox entry is marked processed.
        if (form.TradeRevisionApplied && form.SavedTransactionIdForTrade > 0)
        {
            db.MarkXdocRevisionApplied(inboxId, form.SavedTransactionIdForTrade);
            db.MarkTelegramInboxProcessed(fileName, $"수정한 명세서대로 매입을 고침 ({DateTime.Now:MM-dd HH:mm})");
            return "수정 명세서대로 매입을 수정했습니다.";
        }
        return "";
    }

    #endregion

    internal static void OpenSavedFix(IWin32Window owner, AppDb db, long inboxId)
    {
        var form = MakeFixForm(db, inboxId, out var error);
        // When no form can be built, the reason is shown in an information box.
        if (form == null) { MessageBox.Show(owner, error, "거래처 명세서", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The form is disposed after FinishFix has read its state.
        using (form)
        {
            var msg = FinishFix(db, inboxId, form, ShowFixFormHook(form, owner));
            // The toast appears only for a non-empty message and when the owner is a Control.
            if (msg.Length > 0 && owner is Control c)
                UiHelpers.ShowToast(c.FindForm(), "📨 " + msg, UiHelpers.PurchaseColor, 8000);
        }
    }

    /// <summary>사업자번호(숫자 10자리)별 거래처 이름.</summary>
    private static Dictionary<string, string> PartnerNamesByBiz(AppDb db)
    {
        // Only active partners whose digits form exactly 10 characters are mapped.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // 한 사업자번호에 거래처가 여럿이면(본점·지점) 첫 이름 뒤에 '외 n개'를 붙인다
        foreach (var g in db.GetPartners().Where(p => p.IsActive).GroupBy(p => ScanChecks.Digits(p.BusinessNumber)))
        {
            if (g.Key.Length != 10) continue;
            var names = g.Select(p => p.Name).Distinct().ToList();
            // The suffix counts every partner in the group, not just the distinct names, so three
            // partners sharing a number give "first name 외 2개 관리처".
            map[g.Key] = names[0] + (g.Count() > 1 ? $" 외 {g.Count() - 1}개 관리처" : "");
        }
        return map;
    }
}
