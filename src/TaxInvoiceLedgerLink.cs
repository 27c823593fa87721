namespace JalvaTec;

/// <summary>세금계산서와 매출원장 전표 잇기 — 잇을 수 있는 문서인지, 합계가 맞는지, 발행 뒤 같은 달 매출에 잇기를 권하기.</summary>
internal static class TaxInvoiceLedgerLink
{
    /// <summary>전표에 잇지 않는 문서면 그 이유, 잇을 수 있으면 빈 문자열.</summary>
    public static string InvoiceSkip(TaxInvoiceRecord invoice, string ownBusinessNumber)
    {
        if (invoice.Direction != "매출") return "매출 세금계산서만 매출원장 전표에 연결할 수 있습니다.";
        if (invoice.Status == "취소") return "취소된 세금계산서는 전표에 연결할 수 없습니다.";
        if (invoice.ModifyCode != 0) return "수정세금계산서는 당초 세금계산서의 전표를 따릅니다.";
        if (invoice.IsCard) return "신용카드 매출전표는 전표에 연결하지 않습니다.";
        var own = TaxInvoiceRules.Digits(ownBusinessNumber);
        if (own.Length > 0 && TaxInvoiceRules.Digits(invoice.BusinessNumber) == own)
            return "우리 사업자번호로 받은 문서는 매출 전표에 연결할 수 없습니다.";
        return "";
    }

    /// <summary>전표 합계(세액 포함 금액)와 세액이 세금계산서의 공급가액+세액, 세액과 같은가.</summary>
    public static bool TotalsMatch(TaxInvoiceRecord invoice, decimal total, decimal tax)
        => invoice.SupplyAmount + invoice.TaxAmount == total && invoice.TaxAmount == tax;

    /// <summary>방금 발행한 문서 가운데 아직 전표가 없는 것 — 같은 거래처·같은 달의 아직 발행 안 된 매출 합계가
    /// 문서와 꼭 맞으면 그 전표들에 이을지 묻는다.</summary>
    public static int OfferAfterIssue(IWin32Window owner, AppDb db, IEnumerable<long> doneIds)
    {
        var own = db.GetSetting("company.business_number", "");
        var linked = 0;
        foreach (var invoice in db.GetTaxInvoicesByIds(doneIds))
        {
            if (InvoiceSkip(invoice, own).Length > 0 || invoice.PartnerId <= 0 || db.GetLiveTaxInvoiceLinks(invoice.Id).Count > 0) continue;
            var from = new DateTime(invoice.IssueDate.Year, invoice.IssueDate.Month, 1);
            var rows = db.GetLedgerRows(TransactionKind.Sale, invoice.PartnerId, from, from.AddMonths(1).AddDays(-1));
            var free = rows.Select(r => r.Id).Except(db.GetInvoicedTransactionIds(rows.Select(r => r.Id))).ToList();
            var sales = db.GetTaxLedgerSales(free);
            if (sales.Count == 0 || !TotalsMatch(invoice, sales.Sum(s => s.Total), sales.Sum(s => s.Tax))) continue;
            var ask = MessageBox.Show(owner,
                $"{invoice.PartnerName} {invoice.IssueDate:yyyy-MM-dd} 세금계산서(합계 {UiHelpers.Money(invoice.SupplyAmount + invoice.TaxAmount)}원)와\n"
                + $"같은 달 매출 전표 {sales.Count}건의 합계가 같습니다. 전표에 연결할까요?",
                "매출원장 연결", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ask != DialogResult.Yes) continue;
            try { db.LinkExistingTaxLedgerSales(invoice, sales); linked++; }
            catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException)
            { MessageBox.Show(owner, ex.Message, "매출원장 연결"); }
        }
        return linked;
    }
}
