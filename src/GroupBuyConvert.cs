using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace JalvaTec;

// 공동구매 → 주문 전환: 취합 주문 수량을 주문받은 집마다 주문장 줄로,
// 판매가를 가매출(임시저장)으로 올린다.
internal static class GroupBuyConvert
{
    public static Result Run(AppDb db, GbSheet sheet)
    {
        var c = sheet.Campaign;
        // Cancelled, open and draft campaigns are rejected before the claim, so only closed
        // campaigns ever reach the conversion record.
        if (c.State == "cancelled")
            return new Result(false, 0, 0, "취소한 공동구매는 주문으로 넘길 수 없습니다.");
        if (c.State is "open" or "draft")
            return new Result(false, 0, 0, "마감한 뒤에 주문으로 넘길 수 있습니다([마감] 먼저).");
        // 전환 이력을 먼저 선점한다. 이미 넘긴 공동구매면 주문을 다시 만들지 않는다.
        if (!db.TryClaimGroupBuyConversion(c.Id, c.Title, c.DeliveryDate))
            return new Result(false, 0, 0, $"이미 주문으로 넘긴 공동구매입니다({db.GroupBuyConvertedAt(c.Id)}). " +
                                           "주문장·임시저장에서 확인해 주세요.");
        // The try starts right after the claim, so any exception from here on releases the claim
        // and removes the order lines and drafts this run saved before it.
        var source = "공동구매:" + c.Title;
        HashSet<long>? ordersBefore = null;
        var savedDrafts = new List<long>();
        try
        {
        ordersBefore = db.GetDeliveryOrders(c.DeliveryDate, c.DeliveryDate).Select(o => o.Id).ToHashSet();
        var partnerOf = db.GetGroupBuyInvitees(c.Id).ToDictionary(x => x.InviteeId);
        int lines = 0, drafts = 0;
        // Cached by item name, including a null when nothing matched, so each name hits the
        // database once per run.
        var products = new Dictionary<string, Product>();
        foreach (var inv in sheet.Invitees.Where(i => !i.Revoked))
        {
            // Only items with a quantity above zero count; an invitee with none gets no order
            // lines and no draft.
            var picked = sheet.Items.Where(it => inv.Qty.TryGetValue(it.ItemNo, out var q) && q > 0).ToList();
            if (picked.Count == 0) continue;
            partnerOf.TryGetValue(inv.Id, out var li);
            // Falls back to the invite label when the invitee has no linked partner or the partner
            // name is empty.
            string name = li?.PartnerName is { Length: > 0 } n ? n : inv.Label;
            var rows = picked.Select(it => new DeliveryOrderRow(0, name, c.DeliveryDate, it.Name, it.Spec,
                it.Origin, inv.Qty[it.ItemNo], it.Unit, source, "", false, "")).ToList();
            db.SaveDeliveryOrders(rows);
            lines += rows.Count;

            // 이름이 같은 품목 중 규격까지 같은 것을 먼저 쓰고, 없으면 첫 일치를 쓴다.
            var txLines = picked.Select(it =>
            {
                if (!products.TryGetValue(it.Name, out var pr))
                {
                    var cands = db.GetProducts(it.Name).Where(x => x.Name == it.Name).ToList();
                    pr = cands.FirstOrDefault(x => x.Spec == it.Spec) ?? cands.FirstOrDefault();
                    products[it.Name] = pr;
                }
                decimal q = inv.Qty[it.ItemNo];
                // A per-invitee price overrides the item's base price.
                decimal price = inv.Prices.TryGetValue(it.ItemNo, out var p) ? p : it.BasePrice;
                // Unmatched products keep id 0 and an empty code. The amount rounds to whole units
                // half-to-even, so 0.5 × 5 = 2.5 becomes 2.
                return new TransactionLine(pr?.Id ?? 0, pr?.Code ?? "", it.Name, it.Origin, it.Spec, it.Unit,
                    q, price, Math.Round(q * price, 0));
            }).ToList();
            savedDrafts.Add(db.SaveDraftTransaction(new TransactionDraft(0, c.DeliveryDate, TransactionKind.Sale,
                li?.PartnerId ?? 0, name, source, txLines), 0));
            drafts++;
        }
        return new Result(true, lines, drafts, $"주문장 {lines}줄 · 가매출(임시저장) {drafts}건을 만들었습니다.");
        }
        catch
        {
            // 실패하면 이번에 만든 주문장 줄·가매출을 지우고 전환 이력을 풀어 다시 시도할 수 있게 한다.
            // This run's order lines are the ones of its delivery date and source that were not
            // there before it.
            if (ordersBefore != null)
                db.DeleteDeliveryOrders(db.GetDeliveryOrders(c.DeliveryDate, c.DeliveryDate)
                    .Where(o => o.SourcePage == source && !ordersBefore.Contains(o.Id)).Select(o => o.Id));
            foreach (var id in savedDrafts) db.DeleteDraftTransaction(id);
            db.ReleaseGroupBuyConversion(c.Id);
            // Rethrown after the release, so the caller still sees the original error.
            throw;
        }
    }

    public sealed record Result(bool Done, int Orders, int Drafts, string Message);
}
