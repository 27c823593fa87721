/*
 * Replies to a buyer's purchase order with a saved sales slip. The buyer's pending orders are
 * fetched by a hash of the business number. `Pick` chooses the nearest unreplied order by date,
 * `Suggest` pairs order items with slip lines, and `Payload` turns the pairs into the reply body.
 * `OfferAfterSale` looks up orders in the background and lets the user confirm or edit the pairing
 * in a dialog. `SendFromSavedDraftSoon` replies without asking for a slip built from a known
 * order. Every request goes through `PostAsync`, which the static test seams can replace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 매출전표를 받은 발주서의 회신으로 보낸다.
/// 본문(공용키·수량·단가)은 전표에서 그대로 옮겨 담는다.
/// </summary>
internal static class PoSaleReply
{
    /// <summary>
    /// `Merge` defaults to false and `OpenOrdersAsync` never sets it; only
    /// `SendFromSavedDraftAsync` passes it. In `Payload` it selects the memo text, the merge flag
    /// and whether `add_id` is filled.
    /// </summary>
    internal sealed record OpenOrder(string OrderId, DateTime OrderDate, string BuyerBiz, string StoreName,
        int ItemsVer, bool Replied, List<GeminiScanLine> Items, bool Merge = false);  // 열린 발주 건의 추가분

    /// <summary>
    /// A `LineIndex` of -1 means no slip line was paired. `Factor` converts slip units to order
    /// units. `Linked` is true only when the pair came from a remembered product link, not from
    /// name matching.
    /// </summary>
    internal sealed record Row(GeminiScanLine Remote, int LineIndex, decimal Factor, bool Linked);

    /// <summary>구매 고객의 대기 발주 건을 가져온다.</summary>
    internal static async Task<List<OpenOrder>> OpenOrdersAsync(AppDb db, string buyerBiz)
    {
        // The business number leaves the program only as the lowercase hex SHA-256 of its UTF-8
        // bytes, with BitConverter's hyphens removed.
        string hash = BitConverter.ToString(System.Security.Cryptography.SHA256.HashData(
                  System.Text.Encoding.UTF8.GetBytes(buyerBiz))).Replace("-", "").ToLowerInvariant();
        using JsonDocument doc = await PostAsync(db, "/o/pc/sales-open", new { customer_hashes = new[] { hash } }).ConfigureAwait(false);
        var list = new List<OpenOrder>();
        // A missing or non-array `orders` property yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("orders", out JsonElement orders) || orders.ValueKind != JsonValueKind.Array)
            return list;
        foreach (JsonElement o in orders.EnumerateArray())
        {
            // Orders whose date is not exactly yyyy-MM-dd are skipped silently.
            if (!DateTime.TryParseExact(Str(o, "order_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime d)) continue;
            // Item fields that are missing or of the wrong type become "" or 0. An order with no
            // items array gets an empty list, which `Pick` then rejects.
            List<GeminiScanLine> items =
                o.TryGetProperty("items", out JsonElement it) && it.ValueKind == JsonValueKind.Array
                    ? it.EnumerateArray().Select(i => new GeminiScanLine
                    {
                        RemoteKey = Str(i, "k"), Name = Str(i, "name"), Spec = Str(i, "spec"),
                        Unit = Str(i, "unit"), Quantity = Dec(i, "qty"),
                    }).ToList()
                    : new List<GeminiScanLine>();
            // `items_ver` falls back to 0 when it is not a number. `replied` counts only when it
            // is the JSON literal true.
            list.Add(new OpenOrder(
                Str(o, "order_id"), d, Str(o, "buyer_biz"), Str(o, "store_name"),
                o.TryGetProperty("items_ver", out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0,
                o.TryGetProperty("replied", out JsonElement rp) && rp.ValueKind == JsonValueKind.True, items));
        }
        return list;
    }

    /// <summary>전표 날짜 3일 전~1일 후 안에서 가장 가까운, 회신하지 않은 발주 1건. 거리가 같으면 더 최근 것.</summary>
    internal static OpenOrder? Pick(IEnumerable<OpenOrder> orders, DateTime txDate) =>
        orders.Where(o => !o.Replied && o.Items.Count > 0 &&
                          o.OrderDate >= txDate.Date.AddDays(-3) && o.OrderDate <= txDate.Date.AddDays(1))
              .OrderBy(o => Math.Abs((o.OrderDate - txDate.Date).TotalDays)).ThenByDescending(o => o.OrderDate)
              .FirstOrDefault();

    /// <summary>발주 품목 → 전표 줄. 기억한 연결 또는 같은 이름끼리만, 부호가 다르면 안 붙인다.</summary>
    internal static List<Row> Suggest(AppDb db, string buyerBiz, long partnerId, OpenOrder order,
        IReadOnlyList<TransactionLine> lines)
    {
        // The active products are loaded once with an empty filter and reused by every `Resolve`
        // call in the loop.
        List<Product> prods = db.GetActiveProducts("");
        // `used` lets each slip line pair with at most one order item, and items earlier in the
        // order claim lines first.
        var used = new HashSet<int>();
        var rows = new List<Row>();
        foreach (GeminiScanLine it in order.Items)
        {
            // The signs must agree: a negative (return) item pairs only with a negative slip line,
            // and a zero quantity counts as non-negative.
            bool wantNeg = it.Quantity < 0;
            PoProductLink? lk = PoSaleDraft.Resolve(db, buyerBiz, it, prods, partnerId);
            int m = -1;
            // First pass: the first unused slip line that carries the remembered product and has
            // the same sign.
            if (lk != null && lk.ProductId > 0)
                m = Enumerable.Range(0, lines.Count).FirstOrDefault(i =>
                    !used.Contains(i) && lines[i].ProductId == lk.ProductId && (lines[i].Quantity < 0) == wantNeg, -1);
            // `Linked` reflects only the first pass. If a link exists but no line matched it, the
            // name pass still runs and any match gets Factor 1.
            bool linked = m >= 0;
            if (m < 0)
            {
                // `Norm` keeps only letters and digits, case unchanged. So "우유 (1L)" matches
                // "우유1L", and a name that normalizes to empty never matches.
                string nm = Norm(it.Name);
                m = Enumerable.Range(0, lines.Count).FirstOrDefault(i =>
                    !used.Contains(i) && nm.Length > 0 && Norm(lines[i].ProductName) == nm && (lines[i].Quantity < 0) == wantNeg, -1);
            }
            if (m >= 0) used.Add(m);
            // `lk!` cannot be null here, because `linked` is true only when `lk` was non-null.
            rows.Add(new Row(it, m, linked ? lk!.Factor : 1, linked));
        }
        return rows;
    }

    private static string Norm(string? s) =>
        new(((s ?? "")).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>전표를 회신 본문으로 만든다. 대응 없는 품목은 품절로, 발주에 없는 전표 줄은 추가분으로 보낸다.</summary>
    internal static object Payload(OpenOrder order, IReadOnlyList<TransactionLine> lines, List<Row> rows,
        long txId = 0) =>  // txId — 추가분 참조
        new
        {
            order_id = order.OrderId, items_ver = order.ItemsVer,
            lines = rows.Select(r => r.LineIndex >= 0 && r.Factor > 0
                ? (object)new { k = Key(r.Remote), qty = UiHelpers.NormalizeDecimal(decimal.Round(lines[r.LineIndex].Quantity / r.Factor, 3)),
                                price = UiHelpers.NormalizeDecimal(decimal.Round(lines[r.LineIndex].UnitPrice * r.Factor, 2)), soldout = false }
                : new { k = Key(r.Remote), soldout = true }).ToList(),
            extra = lines.Where((_, i) => !rows.Any(r => r.LineIndex == i) && lines[i].Quantity > 0)
                         .Select(l => new { k = "", name = l.ProductName, spec = l.Spec, unit = l.Unit, qty = l.Quantity, price = l.UnitPrice }).ToList(),
            memo = order.Merge ? "추가 주문분 매출전표로 회신(바로장부)" : "매출전표로 회신(바로장부)",
            merge = order.Merge, add_id = order.Merge && txId > 0 ? $"tx{txId}" : "",
        };

    /// <summary>저장한 매출전표에 맞는 대기 발주가 있으면 회신할지 묻는다. 조회 실패·대기 발주 없음은 조용히 넘긴다.</summary>
    internal static void OfferAfterSale(Control owner, AppDb db, long txId)
    {
        // A non-positive or unknown txId, or a slip that is not a sale, leaves `partner` null and
        // ends the method below.
        TransactionDraft? tx = txId > 0 ? db.GetTransaction(txId) : null;
        Partner? partner = tx != null && tx.Kind == TransactionKind.Sale ? db.GetPartner(tx.PartnerId) : null;
        string biz = PoSaleDraft.Digits(partner?.BusinessNumber);
        // The offer requires a 10-digit business number, a buyer on the linked list and at least
        // one positive-quantity line.
        if (tx == null || partner == null || biz.Length != 10 || !PoSaleDraft.LinkedBuyers(db).Contains(biz) ||
            tx.Lines.All(l => l.Quantity <= 0)) return;
        // The lookup runs off the UI thread as fire-and-forget, and the task is discarded.
        _ = Task.Run(async () =>
        {
            try
            {
                List<OpenOrder> orders = await OpenOrdersAsync(db, biz).ConfigureAwait(false);
                // The window is three days before to one day after the slip date. With a slip
                // dated the 10th, orders on the 8th and 11th are 2 and 1 days away, so the 11th
                // wins. Orders on the 9th and 11th tie at 1 day, and the later one, the 11th,
                // wins.
                OpenOrder? order = Pick(orders, tx.Date);
                if (order == null) return;
                // If the owner is disposed or has no handle, the first visible open form is used
                // instead; with none, nothing is shown.
                Control? ui = owner is { IsDisposed: false, IsHandleCreated: true } c ? c
                    : System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                // The dialog must run on the UI thread, hence `BeginInvoke`. The returned task is
                // discarded.
                ui?.BeginInvoke(() => _ = AskAndSendAsync(ui, db, partner, biz, order, tx));
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException
                    or TaskCanceledException or JsonException) { }
        });
    }

    internal static async Task<bool> AskAndSendAsync(IWin32Window owner, AppDb db, Partner partner, string biz,
        OpenOrder order, TransactionDraft tx)
    {
        // These suggestions are only the dialog's starting point; `DialogForTest`, when set,
        // replaces the dialog.
        List<Row> rows = Suggest(db, biz, partner.Id, order, tx.Lines);
        List<Row>? result;
        if (DialogForTest != null)
            result = DialogForTest(order, tx, rows);
        else
        {
            using var dlg = new PoSaleReplyDialog(order, tx, rows);
            result = dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Result : null;
        }
        // On cancel nothing is remembered or sent.
        if (result == null) return false;

        // 사장이 맞춘 연결을 기억해 다음 전표에 쓴다. 바뀐 것만 저장한다.
        List<Product> prods = db.GetActiveProducts("");
        // Only pairs with a slip line and a positive factor are remembered.
        foreach (Row r in result.Where(r => r.LineIndex >= 0 && r.Factor > 0))
        {
            // A slip line whose product is not among the active products is not remembered.
            Product? p = prods.FirstOrDefault(x => x.Id == tx.Lines[r.LineIndex].ProductId);
            if (p == null) continue;
            PoProductLink? cur = PoSaleDraft.Resolve(db, biz, r.Remote, prods, partner.Id);
            // A remembered link that already resolves to the same product and factor is not
            // written again.
            if (cur?.ProductId == p.Id && cur.Factor == r.Factor) continue;  // 이미 기억한 연결 — 다시 쓰지 않는다
            try { db.SavePoProductLink(biz, r.Remote, p, decimal.Round(r.Factor, 6), partner.Id); }
            catch (InvalidOperationException) { }  // 저장 실패해도 회신은 보낸다
        }

        // Each paired row sends qty = slip qty / `Factor` (3 decimals) and price = unit price ×
        // `Factor` (2 decimals). For example, 24 at 500 with Factor 12 becomes qty 2 at 6000.
        // Unpaired rows go as sold out. Positive slip lines that no row uses go as extras with an
        // empty key.
        try
        {
            using JsonDocument _ = await PostAsync(db, "/o/pc/sales-reply", Payload(order, tx.Lines, result, tx.Id));
            // 회신을 매출전표로 처리한 것으로 기록한다.
            db.MarkPoSaleHandledByManualSale(order.OrderId, order.ItemsVer, partner.Name, tx.Id);
            InboxEvents.Raise();
            db.LogActivity("매출", "매출전표로 발주 회신", $"{partner.Name} {order.OrderDate:yyyy-MM-dd} 발주 ← 전표 #{tx.Id}",
                "transaction", tx.Id);
            // The toast needs a `Control`; a bare `IWin32Window` owner gets none.
            if (owner is Control oc)
                UiHelpers.ShowToast(oc, $"✔ {partner.Name}에 발주 회신을 보냈습니다(이 매출전표 그대로). {partner.Name}에는 매입으로 들어갑니다.",
                    UiHelpers.SaleColor, 6000);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException
                or TaskCanceledException or JsonException)
        {
            // The message box is suppressed while the test dialog seam is set.
            if (DialogForTest == null)
                MessageBox.Show(owner, "회신을 보내지 못했습니다 — " + ex.Message + "\n받은 발주 링크로 회신해 주세요.", "발주 회신");
            return false;
        }
    }

    /// <summary>저장된 매출전표로 발주에 회신한다.</summary>
    internal static async Task<bool> SendFromSavedDraftAsync(AppDb db, GeminiScanResult openSource, long txId)
    {
        // A reply needs an order id, a positive items version and a positive slip id.
        string? orderId = openSource.PoOrderId;
        if (orderId is not { Length: > 0 } || openSource.PoItemsVer <= 0 || txId <= 0) return false;
        TransactionDraft? tx = db.GetTransaction(txId);
        Partner? partner = tx != null && tx.Kind == TransactionKind.Sale ? db.GetPartner(tx.PartnerId) : null;
        string biz = PoSaleDraft.Digits(partner?.BusinessNumber);
        // The slip partner's digits must equal the business number recorded with the order source.
        if (tx == null || partner == null || biz.Length != 10 || biz != PoSaleDraft.Digits(openSource.BizNo)) return false;
        // An unparsable order date falls back to the slip date. Items come from the scan result,
        // and Replied is false.
        var order = new OpenOrder(orderId,
            DateTime.TryParseExact(openSource.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out DateTime od) ? od : tx.Date,
            biz, partner.Name, openSource.PoItemsVer, false, openSource.Items, openSource.PoMergeReply);
        // No dialog runs here: `Suggest`'s pairs are sent as they are, and no links are
        // remembered.
        List<Row> rows = Suggest(db, biz, partner.Id, order, tx.Lines);
        using JsonDocument _ = await PostAsync(db, "/o/pc/sales-reply", Payload(order, tx.Lines, rows, txId)).ConfigureAwait(false);
        // This runs only after the post succeeds. A post exception skips it and the log, and
        // reaches the caller.
        db.AdvancePoSaleOpenVersion(orderId, openSource.PoItemsVer);
        db.LogActivity("매출", "발주서 매출 등록·회신", $"{partner.Name} {order.OrderDate:yyyy-MM-dd} 발주 → 전표 #{txId} · 회신 자동 전송",
            "transaction", txId);
        return true;
    }

    /// <summary>저장 직후 백그라운드로 회신하고 알린다. 실패는 조용히 넘긴다.</summary>
    internal static void SendFromSavedDraftSoon(Control owner, AppDb db, GeminiScanResult openSource, long txId)
    {
        // The partner name is captured up front so the toast does not depend on `openSource`
        // later.
        string partnerName = openSource.PartnerName;
        _ = Task.Run(async () =>
        {
            try
            {
                // A false result means a precondition failed and nothing was sent, so there is no
                // toast.
                if (!await SendFromSavedDraftAsync(db, openSource, txId).ConfigureAwait(false)) return;
                Control? ui = owner is { IsDisposed: false, IsHandleCreated: true } c ? c
                    : System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                ui?.BeginInvoke(() =>
                {
                    // The form can close between `BeginInvoke` and this callback, so disposal is
                    // checked again.
                    if (!ui.IsDisposed)
                        UiHelpers.ShowToast(ui, $"✔ {partnerName}에 발주 회신도 함께 보냈습니다(상대 장부에 매입 초안으로 전달).",
                            UiHelpers.SaleColor, 5500);
                });
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException
                    or TaskCanceledException or JsonException) { }
        });
    }

    /// <summary>
    /// A non-empty `ReplyKey` takes precedence over `RemoteKey`.
    /// </summary>
    internal static string Key(GeminiScanLine remote) =>
        string.IsNullOrEmpty(remote.ReplyKey) ? remote.RemoteKey : remote.ReplyKey;

    // ——— 테스트 시임 ———
    internal static Func<string, object, JsonDocument>? TransportForTest;
    /// <summary>
    /// When set, these seams replace the network call and the dialog, and the dialog seam also
    /// silences the failure message box.
    /// </summary>
    internal static Func<OpenOrder, TransactionDraft, List<Row>, List<Row>?>? DialogForTest;

    /// <summary>
    /// A test transport is called synchronously, and its document is returned as is.
    /// </summary>
    private static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload) =>
        TransportForTest is { } t ? t(path, payload) : await PhoneLink.PostAsync(db, path, payload, 15).ConfigureAwait(false);
    /// <summary>
    /// Yields "" when the property is missing, is not a string, or is null.
    /// </summary>
    private static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Yields 0 when the property is missing or is not a number.
    /// </summary>
    private static decimal Dec(JsonElement e, string n) =>
        e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? UiHelpers.NormalizeDecimal(v.GetDecimal()) : 0;
}
