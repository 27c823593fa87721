namespace JalvaTec;

/// <summary>
/// 전표 복사 — 원본 전표(거래명세표)를 새 전표로 복사해, 입력 창이 채워진 채로 연다(저장은 사용자가 한다).
/// 단가 기준은 둘 중 고른다: <see cref="PriceBasis.Then"/>=이전 단가 그대로(원본이 저장돼 있던 값),
/// <see cref="PriceBasis.Now"/>=지금 단가(전표 입력 때 자동으로 채워지는 값 —
/// 다른 날짜로 옮길 때 시세가 바뀌었으면 이쪽이 안전하다). 수금·세금계산서는 복사하지 않는다.
/// 지금 단가는 전표 입력 창과 같은 단가 계산 코드로 구한다.
/// </summary>
static class SlipCopy
{
    internal enum PriceBasis { Then, Now }

    /// <summary>화면 확인용 한 줄 미리보기 — 이전/현재 단가와 차이를 함께 보여 준다.</summary>
    internal sealed record LinePreview(TransactionLine Line, decimal ThenPrice, decimal NowPrice);

    /// <summary>원본 전표 각 줄에 대해 "이전 단가"와 "지금 단가"를 계산한다(날짜는 단가 계산 기준일).</summary>
    internal static List<LinePreview> Preview(AppDb db, TransactionDraft source, DateTime? date = null)
    {
        var cache = new Dictionary<long, Product?>();
        return source.Lines.Select(l =>
        {
            Product? product = null;
            // Each product is read once per call, and misses are cached as null too. Lines with no
            // product id keep the stored price.
            if (l.ProductId > 0 && !cache.TryGetValue(l.ProductId, out product)) cache[l.ProductId] = product = db.GetProduct(l.ProductId);
            var now = product is null ? l.UnitPrice
                : TransactionEditForm.AutoPriceOrNull(db, source.Kind, source.PartnerId, product with { Grade = l.Grade.Length > 0 ? l.Grade : product.Grade }, date) ?? l.UnitPrice;
            return new LinePreview(l, l.UnitPrice, now);
        }).ToList();
    }

    /// <summary>복사한 새 전표를 만든다(Id는 0 — 호출부가 입력 창에 채운다). 수량을 끄면 각 줄의 수량·금액은 0으로 비운다.</summary>
    // preview 를 넘기면 이전 단가 기준일 때 그 줄로 행을 만든다 — 지금 단가 기준이면 새 날짜로 다시 계산한다.
    internal static TransactionDraft Build(AppDb db, TransactionDraft source, DateTime date, PriceBasis basis, bool keepQty, bool keepMemo, IReadOnlyList<LinePreview>? preview = null)
    {
        // Now always recomputes for the new date and ignores a passed preview. Then prices equal
        // the stored unit price, so any preview serves.
        preview = basis == PriceBasis.Now ? Preview(db, source, date) : preview ?? Preview(db, source);
        var lines = preview.Select(x =>
        {
            var l = x.Line;
            var unit = basis == PriceBasis.Now ? x.NowPrice : x.ThenPrice;
            var qty = keepQty ? l.Quantity : 0;
            // Unchanged price and quantity keep the stored amount. Otherwise qty × unit rounds to
            // a whole number, e.g. 3 × 1,250.5 = 3,751.5 → 3,752.
            var amount = keepQty ? (unit == l.UnitPrice && qty == l.Quantity ? l.Amount : Math.Round(qty * unit, 0, MidpointRounding.AwayFromZero)) : 0;
            // Commission scales with the amount, so 500 on 10,000 becomes 600 on 12,000. A zero
            // original amount gives zero commission and avoids dividing by zero.
            var commission = l.Amount != 0 ? Math.Round(l.CommissionAmount * amount / l.Amount, 0, MidpointRounding.AwayFromZero) : 0;
            // 복사본은 원본의 매입 출처와 수기 재고단가를 떼어 낸다.
            return l with { Quantity = qty, UnitPrice = unit, Amount = amount, CommissionAmount = commission, Memo = keepMemo ? l.Memo : "", UpdatedAt = "", SourcePurchaseItemId = 0, ManualUnitCost = null };
        }).ToList();
        return new TransactionDraft(0, date.Date, source.Kind, source.PartnerId, source.PartnerName, keepMemo ? source.Memo : "", lines);
    }

    /// <summary>복사 다이얼로그를 띄우고, [복사]를 누르면 새 전표를 입력 창(<see cref="TransactionEditForm"/>)에 채워 연다. 저장했으면 true.</summary>
    internal static bool Run(IWin32Window owner, AppDb db, TransactionDraft source)
    {
        using var dlg = new SlipCopyDialog(db, source);
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Result is null) return false;
        using var f = new TransactionEditForm(db, source.Kind, dlg.Result);
        var saved = f.ShowDialog(owner) == DialogResult.OK;
        if (saved) db.LogActivity(source.Kind == TransactionKind.Sale ? "매출" : "매입", "전표 복사",
            $"{source.PartnerName} {source.Date:yyyy-MM-dd} 전표(#{source.Id})를 {dlg.Result.Date:yyyy-MM-dd} 새 전표로 복사 · 단가 {(dlg.Basis == PriceBasis.Now ? "지금" : "이전")}",
            "transaction", source.Id);
        return saved;
    }
}
