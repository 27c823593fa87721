/*
 * Assembles what a statement shows and lays it out on sheet paper. BuildRenderData returns fixed
 * data when set, a stripped copy for trade pages, or the full print data. The print data is built
 * from company settings, the partner, the draft lines, balances, VAT rows, stamps and the chosen
 * QR payload. Values that are expensive to get are read once per form and cached in fields, so
 * later reads always return what the first read found. Paginate and SplitPages split the lines
 * into pages, and DrawPortraitPageInto draws one page, twice on A4 two-copy paper.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace JalvaTec;

internal sealed partial class StatementPrintForm
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal DateTime? PrintTimeForTest { get; set; }

    /// <summary>
    /// Fixed data always wins. In trade mode internal line fields are blanked and the rest is
    /// copied from the print data field by field.
    /// </summary>
    private StatementRenderData BuildRenderData()
    {
        if (_fixedData != null) return _fixedData;
        if (_forTrade)
        {
            var source = BuildPrintData();
            // The lines are records copied with `with`, so they are new values, and the per-item
            // VAT map must be re-keyed to them through LineVat.Carry.
            var items = source.Items.Select(l => l with
            {
                Memo = "",
                Shipper = "",
                CommissionVendorId = 0L,
                CommissionRate = 0m,
                CommissionAmount = 0m,
                SourcePurchaseItemId = 0L,
                ManualUnitCost = null
            }).ToList();
            return new StatementRenderData
            {
                Supplier = source.Supplier,
                Customer = source.Customer,
                IssueDate = source.IssueDate,
                PrintTime = source.PrintTime,
                Items = items,
                PrevBalance = source.PrevBalance,
                Paid = source.Paid,
                Discount = source.Discount,
                PaidNote = source.PaidNote,
                ShowBalance = source.ShowBalance,
                PayMethod = source.PayMethod,
                BankName = source.BankName,
                AccountNumber = source.AccountNumber,
                AccountHolder = source.AccountHolder,
                CustomNotes = source.CustomNotes,
                AddonTopLine = source.AddonTopLine,
                DayCombinedQtyLine = source.DayCombinedQtyLine,
                DrawQr = source.DrawQr,
                QrLabel = source.QrLabel,
                QrCaption = source.QrCaption,
                ProofCode = source.ProofCode,
                ValidUntil = source.ValidUntil,
                Stamp = source.Stamp,
                ThermalStamp = source.ThermalStamp,
                LineVats = source.LineVats,
                ItemVats = source.ItemVats == null ? null : LineVat.Carry(source.Items, items, source.ItemVats)
            };
        }
        return BuildPrintData();
    }

    /// <summary>
    /// Shipper names are added to product names only for sales where at least one line has a
    /// shipper and the shipper print setting is on; otherwise the same list is returned.
    /// </summary>
    private List<TransactionLine> WithShipperNames(List<TransactionLine> lines)
    {
        if (_draft.Kind != TransactionKind.Sale || !lines.Any(l => !string.IsNullOrWhiteSpace(l.Shipper)) || !ShipperPrintSettings.On(_db))
            return lines;
        return lines.Select(l => l with { ProductName = ShipperPrintSettings.NameWithShipper(l.ProductName, l.Shipper) }).ToList();
    }

    /// <summary>
    /// The receiver signature is looked up once per form and only for sales; a later signature will
    /// not appear until the form is opened again.
    /// </summary>
    private ReceiverSignDraw? ReceiverSign
    {
        get
        {
            if (!_receiverSignRead)
            {
                _receiverSignRead = true;
                var rid = _draft.Kind == TransactionKind.Sale ? DoorQrLink.RidOfTx(_db, _draft) : "";
                var sign = rid.Length > 0 ? _db.GetDoorSign(rid) : null;
                _receiverSign = sign == null ? null : new ReceiverSignDraw(sign.Png, sign.Name, sign.SignedAt);
            }
            return _receiverSign;
        }
    }

    /// <summary>
    /// Builds the full statement data for the current draft and paper. The partner can be missing,
    /// in which case the draft's partner name is used and its other fields are left empty.
    /// </summary>
    private StatementRenderData BuildPrintData()
    {
        var partner = _db.GetPartner(_draft.PartnerId);
        var qrIsLink = QrIsLink;
        var receiptQr = ReceiptQrUrl() != null;
        // Lines are ordered by the partner's corner names before shipper names are added; ItemVats
        // is later carried from this ordered list to the renamed one.
        var ordered = StatementTemplates.OrderByCorner(_draft.Lines, partner?.CornerNames);
        var items = WithShipperNames(ordered);
        var (addonTopLine, dayCombinedQtyLine) = SameDaySaleGuard.GetAddonPrintLines(_db, _draft);
        var data = new StatementRenderData
        {
            Supplier = new StatementParty(
                _db.GetSetting("company.name", ""),
                _db.GetSetting("company.business_number", ""),
                _db.GetSetting("company.representative", ""),
                _db.GetSetting("company.phone", ""),
                _db.GetSetting("company.fax", ""),
                _db.GetSetting("company.address", ""),
                _db.GetSetting("company.business_type", ""),
                _db.GetSetting("company.business_category", ""))
        };
        data.Customer = new StatementParty(
            partner?.Name ?? _draft.PartnerName,
            partner?.BusinessNumber ?? "",
            partner?.Representative ?? "",
            partner?.Phone ?? "",
            partner?.Fax ?? "",
            partner?.Address ?? "",
            partner?.BusinessType ?? "",
            partner?.BusinessItem ?? "");
        data.IssueDate = _draft.Date;
        data.PrintTime = PrintTimeForTest ?? DateTime.Now;
        data.Items = items;
        data.PayMethod = RefundMethod() ?? SlipPayMethod();
        data.BankName = _db.GetSetting("company.bank_name", "");
        data.AccountNumber = _db.GetSetting("company.account_number", "");
        data.AccountHolder = _db.GetSetting("company.account_holder", "");
        data.CustomNotes = _db.GetSetting("company.custom_notes", "");
        data.AddonTopLine = addonTopLine;
        data.DayCombinedQtyLine = dayCombinedQtyLine;
        data.PrevBalance = Balance.Item1.Previous;
        data.Paid = Balance.Item1.Paid;
        data.Discount = Balance.Item1.Discount;
        data.PaidNote = Balance.Item1.PaidNote;
        data.ShowBalance = Balance.Item2;
        // The QR draw callback is set only when some payload exists, so no QR box is drawn without
        // one.
        data.DrawQr = qrIsLink ? TryDrawQr : null;
        // The label and caption follow the same priority as the payload: sign link, then receipt
        // link, then cloud link.
        data.QrLabel = _signQrUrl != null ? "수령 확인" : receiptQr ? "전자 거래명세표" : qrIsLink ? "☁ 클라우드 공유" : "";
        data.QrCaption = _signQrUrl != null ? "QR 스캔 → 품목 확인 · 매장 폰은 받는 분 서명"
            : receiptQr ? "ledger.example · 무료 매입 수신함으로 간편 검수"
            : "QR 스캔 → 모바일에서 품목 확인";
        // The proof code and valid-until date are printed only for a cloud QR that no sign link
        // has replaced.
        data.ProofCode = CloudQrUrl != null && _signQrUrl == null ? _proofCode : "";
        data.ValidUntil = CloudQrUrl != null && _signQrUrl == null ? _validUntil : "";
        data.Stamp = Stamps.Item1;
        data.ThermalStamp = Stamps.Item2;
        data.ReceiverSign = ReceiverSign;
        data.LineVats = LineVats;
        data.ItemVats = LineVat.Carry(ordered, items, ItemVats);
        return data;
    }

    /// <summary>
    /// When the same key appears in more than one VAT row, only the first one is kept.
    /// </summary>
    private IReadOnlyDictionary<(long, string, decimal, decimal), LineVat> LineVats =>
        _lineVats ??= LineVatList.GroupBy(v => v.Key).ToDictionary(g => g.Key, g => g.First());

    private Dictionary<TransactionLine, LineVat> ItemVats => _itemVats ??= LineVat.Pair(_draft.Lines, LineVatList);

    private List<LineVat> LineVatList => _lineVatList ??= LoadLineVats();

    /// <summary>
    /// Uses the saved VAT rows only if every draft line's key is among them; otherwise VAT is
    /// computed afresh for the draft. SQLite or state errors give an empty list.
    /// </summary>
    private List<LineVat> LoadLineVats()
    {
        try
        {
            var saved = _draft.Id > 0 ? _db.GetLineVats(_draft.Id) : new List<LineVat>();
            var keys = saved.Select(v => v.Key).ToHashSet();
            return saved.Count > 0 && _draft.Lines.All(l => keys.Contains(LineVat.KeyOf(l)))
                ? saved
                : _db.PreviewLineVats(_draft.Lines, _draft.Kind, _draft.PartnerId);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            return new List<LineVat>();
        }
    }

    private (StampDraw, StampDraw) Stamps =>
        _stamps ??= (StampSettings.For(_db, StampDoc.Statement, ""), StampSettings.For(_db, StampDoc.Thermal, ""));

    /// <summary>
    /// Returns a fixed string for an unsaved draft or nothing paid, and another when no main
    /// payment exists. Otherwise it takes the main payment memo up to " · ". The result is used if
    /// it has 1 to 6 characters, and a fixed default otherwise.
    /// </summary>
    private string SlipPayMethod()
    {
        if (_draft.Id <= 0 || Balance.Item1.Paid <= 0m) return "외상";
        var main = SlipPayments.MainPayment(_db, _draft.Id);
        if (main == null) return "입금";
        var memo = (main.Memo ?? "").Trim();
        // A memo "ABC · note" gives "ABC"; a memo that starts with " · " (cut at 0) is used whole,
        // and at 12 characters it falls back to the default.
        var cut = memo.IndexOf(" · ", StringComparison.Ordinal);
        var method = (cut > 0 ? memo.Substring(0, cut) : memo).Trim();
        return method.Length is > 0 and <= 6 ? method : "현금";
    }

    /// <summary>
    /// Only for a net refund (paid below zero): it takes the second '·'-separated part of the memo
    /// of the last refund payment, or null when there is none.
    /// </summary>
    private string? RefundMethod()
    {
        if (_draft.Id <= 0 || Balance.Item1.Paid >= 0m) return null;
        var parts = _db.GetPaymentsByTransaction(_draft.Id).LastOrDefault(Refunds.IsRefund)
            ?.Memo.Split('·', StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        return parts.Length < 2 || parts[1].Length <= 0 ? null : parts[1];
    }

    private (StatementBalanceAmounts, bool) Balance => _balance ??= LoadBalance();

    /// <summary>
    /// A partner whose settings turn the balance off gets zeros and no balance block. Sales may
    /// include deposits, and any error also hides the balance.
    /// </summary>
    private (StatementBalanceAmounts, bool) LoadBalance()
    {
        try
        {
            if (!StatementBalanceSettings.ShouldPrint(_db, _draft.PartnerId))
                return (StatementBalanceAmounts.Zero, false);
            return (_draft.Kind == TransactionKind.Sale && StatementBalanceSettings.ShowDeposits(_db, _draft.PartnerId)
                ? _db.GetStatementBalanceWithDeposits(_draft.Kind, _draft.PartnerId, _draft.Date, _draft.Id)
                : _db.GetStatementBalance(_draft.Kind, _draft.PartnerId, _draft.Date, _draft.Id), true);
        }
        catch (Exception)
        {
            return (StatementBalanceAmounts.Zero, false);
        }
    }

    internal StatementRenderData RenderDataForTest() => BuildRenderData();

    /// <summary>
    /// Measures capacities against the content area. Every capacity is at least 1, and the
    /// single-page capacity is at least the first-page capacity. If all lines fit on one page, that
    /// one page is returned; otherwise the lines are split.
    /// </summary>
    private List<List<TransactionLine>> Paginate(Graphics g, RectangleF content, StatementRenderData data, PortraitOptions opts, float k)
    {
        var capFirst = Math.Max(1, StatementTemplates.MeasureCapacity(g, content, data, opts, k, true));
        var capMid = Math.Max(1, StatementTemplates.MeasureCapacity(g, content, data, opts, k, false));
        var capLast = Math.Max(capFirst, StatementTemplates.MeasureSinglePageCapacity(g, content, data, opts, k));
        var items = data.Items;
        if (items.Count <= capLast) return new List<List<TransactionLine>> { items.ToList() };
        return SplitPages(items.ToList(), capLast, capMid);
    }

    /// <summary>
    /// Fills pages with capMid lines until the rest fits in capLast; the last page holds the rest.
    /// For 25 lines with capLast 10 and capMid 8: 8, 8, then 9.
    /// </summary>
    internal static List<List<T>> SplitPages<T>(List<T> lines, int capLast, int capMid)
    {
        var pages = new List<List<T>>();
        var taken = 0;
        while (lines.Count - taken > capLast)
        {
            var count = Math.Min(capMid, lines.Count - taken);
            pages.Add(lines.Skip(taken).Take(count).ToList());
            taken += count;
        }
        pages.Add(lines.Skip(taken).ToList());
        return pages;
    }

    private void DrawPortraitPageInto(Graphics g, Rectangle bounds, StatementRenderData data, List<TransactionLine> pageItems, int startNo, (int, int) pageInfo)
    {
        // A visit-return memo switches on the return-slip layout.
        var opts = DeliveryLink.IsVisitReturnMemo(_draft.Memo) ? PortraitOpts with { ReturnSlip = true } : PortraitOpts;
        // A4 two-copy: the same page is drawn into the top and bottom halves with different
        // keep-copy labels, split by a dashed line with a scissors mark on a white patch.
        if (IsA4Half)
        {
            var k = bounds.Width / ContentPtWidth;
            // The gap scales with the content factor k; it is cut from both halves, so each half
            // is half the height minus the gap.
            var gap = 14f * k / 1.33f;
            var half = bounds.Height / 2f;
            var top = new RectangleF(bounds.Left, bounds.Top, bounds.Width, half - gap);
            var bottom = new RectangleF(bounds.Left, bounds.Top + half + gap, bounds.Width, half - gap);
            StatementTemplates.RenderPortrait(g, top, data, opts with { RetentionLabel = "(공급자 보관용)" }, k, pageItems, startNo, pageInfo);
            using (var pen = new Pen(Color.FromArgb(107, 114, 128), 0.8f) { DashStyle = DashStyle.Dash })
            {
                var y = bounds.Top + half;
                g.DrawLine(pen, bounds.Left, y, bounds.Right, y);
                using var font = new Font("맑은 고딕", 9f);
                var mark = g.MeasureString("✂", font);
                g.FillRectangle(Brushes.White, bounds.Left + (bounds.Width - mark.Width) / 2f, y - mark.Height / 2f, mark.Width, mark.Height);
                using var brush = new SolidBrush(Color.FromArgb(107, 114, 128));
                g.DrawString("✂", font, brush, bounds.Left + (bounds.Width - mark.Width) / 2f, y - mark.Height / 2f);
            }
            StatementTemplates.RenderPortrait(g, bottom, data, opts with { RetentionLabel = "(공급받는자 보관용)" }, k, pageItems, startNo, pageInfo);
            return;
        }
        StatementTemplates.RenderPortrait(g, bounds, data, opts, bounds.Width / ContentPtWidth, pageItems, startNo, pageInfo);
    }

    /// <summary>
    /// For A4 two-copy paper, pagination measures against the top half minus the gap, matching the
    /// drawn halves.
    /// </summary>
    private RectangleF PortraitCapacityRect(Rectangle bounds)
    {
        if (!IsA4Half) return bounds;
        var k = bounds.Width / ContentPtWidth;
        return new RectangleF(bounds.Left, bounds.Top, bounds.Width, bounds.Height / 2f - 14f * k / 1.33f);
    }
}
