/*
 * Runs the ledger page's payment, delivery-order and statement actions, plus internal entry points
 * that let tests drive the same paths. Each action first finds its target: the partner from
 * ResolveTargetPartner, the current transaction, or the ids from BatchTargetIds. It then opens a
 * dialog or loads transactions from _db, and afterwards refreshes the balance or empties the
 * _checked set. Batch printing runs in a fixed order: load the sale drafts, pick a printer,
 * configure, ask print or preview, run the shipment check, publish QR codes with limited retries,
 * then print. Where a *ForTest hook delegate is set, it replaces the matching dialog or
 * confirmation box.
 */
namespace JalvaTec;

/// <summary>
/// 매출장 / 매입장 — 거래처별 거래 작성과 결제(수금) 관리.
/// </summary>
internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    private static readonly System.Drawing.Font BoldCell = new("맑은 고딕", 9f, System.Drawing.FontStyle.Bold);
    private static readonly System.Drawing.Color EinvIssuedColor = IssuedBadge.Color;

    // 같은 날·같은(비슷한) 금액이 반복 입력된 매출 표시 (중복입력 점검)
    private static readonly System.Drawing.Color SameDayBack = System.Drawing.Color.FromArgb(254, 243, 199);
    private static readonly System.Drawing.Color SameDayText = System.Drawing.Color.FromArgb(146, 64, 14);
    private static readonly System.Drawing.Color SameDayDupBack = System.Drawing.Color.FromArgb(254, 226, 226);
    private static readonly System.Drawing.Color SameDayDupText = System.Drawing.Color.FromArgb(185, 28, 28);
    private static readonly System.Drawing.Font BoldMoney = new("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold);
    private static readonly System.Drawing.Color CornerSubtotalBack = System.Drawing.Color.FromArgb(239, 246, 255);
    private static readonly System.Drawing.Color CornerSubtotalText = System.Drawing.Color.FromArgb(30, 64, 175);
    // 초안 행 — 눈에 띄게 구분
    private static readonly System.Drawing.Color DraftBack = System.Drawing.Color.FromArgb(255, 247, 224);
    private static readonly System.Drawing.Color DraftSelBack = System.Drawing.Color.FromArgb(253, 230, 138);
    private static readonly System.Drawing.Color DraftText = UiTheme.WarningDark;

    /// <summary>
    /// A row counts as the corner subtotal only when its Tag is a string equal to
    /// CornerSubtotalTag; any other Tag type becomes null and compares false.
    /// </summary>
    internal static bool IsCornerSubtotalRowForTest(DataGridViewRow row) => row.Tag as string == CornerSubtotalTag;

    /// <summary>
    /// Gives null whenever the notice is not currently shown, even if a notice label with text
    /// exists.
    /// </summary>
    internal string? SavedNoticeTextForTest => _savedNoticeShown ? _savedNoticeText?.Text : null;
    /// <summary>외부 프로그램 작업 후 저장 알림만 시험한다.</summary>
    internal void SavedNoticeAfterSaveForTest(long seqBefore) => ShowSavedNoticeIfOutside(seqBefore);

    /// <summary>시험용 날짜 이동 진입점 — 화면 이동과 조회 기간 변경을 분리해서 검증한다.</summary>
    internal void ViewSavedDateForTest() => ViewSavedDate();
    /// <summary>시험·진단용 현재 조회 기간.</summary>
    internal (DateTime From, DateTime To) PeriodForTest => (_from.Value.Date, _to.Value.Date);
    /// <summary>시험·전표 상세 검증용 현재 선택 전표 ID. 초안이나 행 없음은 null.</summary>
    internal long? CurrentTransactionIdForTest => CurrentTransactionId();
    /// <summary>
    /// Finds only the first row whose Tag text starts with DraftRowTag, using an ordinal
    /// comparison. It makes that row current, fills the detail grid and returns the detail row
    /// count. It returns 0 when there is no draft row.
    /// </summary>
    internal int DraftPreviewRowCountForTest()
    {
        foreach (DataGridViewRow gr in _grid.Rows)
            if ((Convert.ToString(gr.Tag) ?? "").StartsWith(DraftRowTag, StringComparison.Ordinal))
            {
                // 선택→마우스 조작 없이 CurrentCellChanged와 동일하게 상세를 채운다.
                _grid.CurrentCell = gr.Cells["Date"];
                LoadDetail();
                return _detail.Rows.Count;
            }
        return 0;
    }

    internal ToolStripItem? DeleteMenuItemForTest => _deleteMenuItem;
    internal ToolStripItem? BatchDeleteMenuItemForTest => _batchDeleteMenuItem;
    internal Button? BatchDeleteButtonForTest => _batchDeleteButton;
    internal void DeleteSelectedForTest() => DeleteSelected();
    internal void DeleteBatchForTest() => DeleteBatchSelection();
    internal string BalanceTextForTest => _balance.Text;
    internal DataGridView DetailForTest => _detail;
    internal void RightClickCellForTest(int rowIndex, int columnIndex) =>
        OnGridCellMouseDown(MouseButtons.Right, rowIndex, columnIndex);
    internal void OpenGridMenuForTest() => OnGridMenuOpening();
    internal void CloseGridMenuForTest(ToolStripDropDownCloseReason reason) => OnGridMenuClosed(reason);
    internal long? ActionTransactionIdForTest => CurrentTransactionId();
    internal string ActionCellTextForTest => ActionCellText();

    internal void OpenStatementOrBatchForTest() => OpenStatementOrBatch();
    internal ToolStripItem? BatchPrintMenuItemForTest => _batchPrintMenuItem;
    internal ToolStripItem? BatchPreviewMenuItemForTest => _batchPreviewMenuItem;
    internal ToolStripItem? DayPrintMenuItemForTest => _dayPrintMenuItem;

    private void OpenPayDc()
    {
        var partner = ResolveTargetPartner();
        if (partner is null)
        {
            MessageBox.Show(this, "거래 줄이나 거래처를 먼저 선택하세요.", "결제 DC 계산");
            return;
        }
        // The dialog gets the page's current From/To dates, so the DC calculation covers the
        // period on screen.
        using var dialog = new PayDcDialog(_db, _kind, partner,
            _from.Value.Date, _to.Value.Date);
        dialog.ShowDialog(this);
        // The balance is refreshed whatever the dialog returned, because the dialog may have saved
        // changes before closing.
        RefreshBalance();
    }

    private void RegisterPayment()
    {
        var partner = ResolveTargetPartner();
        if (partner is null)
        {
            MessageBox.Show(this, "거래 줄이나 거래처(F3)를 먼저 선택하세요.", _kind == TransactionKind.Sale ? "수금 등록" : "지급 등록");
            return;
        }
        var verb = _kind == TransactionKind.Sale ? "수금" : "지급";
        using var dlg = new PaymentRegisterDialog(verb, partner.Name, _db, partner.Id);
        // When the test hook is set it replaces ShowDialog. Any result other than OK leaves
        // without saving anything.
        if ((ShowRegisterDialogForTest?.Invoke(dlg) ?? dlg.ShowDialog(this)) != DialogResult.OK) return;
        // Example: 100,000 received plus a DC of 5,000 gives 105,000, which is the total shown in
        // the confirmation.
        var total = dlg.Amount + dlg.Dc;   // 미수금을 까는 실제 금액 = 받은 돈 + DC
        try
        {
            dlg.Save(_db, partner.Id);
        }
        catch (Exception ex) when (ex is ReadOnlyModeException or LedgerClosedException)
        {
            // 저장할 수 없는 상태 — 이유를 그대로 안내
            MessageBox.Show(this, ex.Message, verb + " 등록");
            return;
        }
        // Under the test hook the confirmation box is skipped, and the partner is always selected.
        if (ShowRegisterDialogForTest is not null)
        {
            SelectPartner(partner);
            return;
        }
        MessageBox.Show(this, $"{partner.Name} {verb} {UiHelpers.Money(total)}원을 등록했습니다." +
            (dlg.Dc > 0 ? $"\n(받은 돈 {UiHelpers.Money(dlg.Amount)}원 + DC {UiHelpers.Money(dlg.Dc)}원)" : ""),
            verb + " 등록");
        // With no partner selected yet, selecting the paid partner switches the page to it.
        // Otherwise only the balance is recomputed.
        if (_selectedPartner is null)
            SelectPartner(partner);
        else
            RefreshBalance();
    }

    /// <summary>체크(☑)·선택한 여러 외상거래에 같은 조건으로 결제</summary>
    private void RegisterPaymentBatch()
    {
        var ids = BatchTargetIds();
        var verb = _kind == TransactionKind.Sale ? "수금" : "지급";
        if (ids.Count == 0)
        {
            MessageBox.Show(this, verb + "할 전표를 체크(☑)하세요.", verb + " 일괄 등록");
            return;
        }
        using var dlg = new PaymentBatchDialog(_db, ids, _kind);
        // The checks are cleared only on OK, so cancelling keeps the selection for another try.
        if (dlg.ShowDialog(FindForm()!) == DialogResult.OK)
        {
            _checked.Clear();
            RefreshBalance();
        }
    }

    /// <summary>체크·선택한 매출의 품목을 주문장으로 보낸다. 다시 보내면 이전 전송분을 바꾼다.</summary>
    private void SendToDeliveryOrder()
    {
        var ids = BatchTargetIds();
        // With nothing checked, the page falls back to the single current transaction. Drafts have
        // no id, so they yield nothing.
        if (ids.Count == 0 && CurrentTransactionId() is long current)
            ids.Add(current);
        if (ids.Count == 0)
        {
            MessageBox.Show(this, "주문장으로 보낼 매출을 선택하세요.", "주문장 전송");
            return;
        }
        var sent = new List<DeliveryOrderRow>();
        var partners = new List<string>();
        foreach (var id in ids)
        {
            var draft = _db.GetTransaction(id);
            if (draft is null) continue;
            // Lines with a blank or whitespace-only product name are dropped. A transaction left
            // with no lines, or one that cannot be loaded, is skipped entirely.
            var rows = draft.Lines
                .Where(x => x.ProductName.Trim().Length > 0)
                .Select(x => new DeliveryOrderRow(0, draft.PartnerName, draft.Date, x.ProductName, x.Spec,
                    x.Origin, x.Quantity, x.Unit, "매출원장", "", false, ""))
                .ToList();
            if (rows.Count == 0) continue;
            // The rows are saved per source transaction id, so each sale's items are written as
            // one group.
            _db.SaveDeliveryOrders(rows, id, true);
            sent.AddRange(rows);
            if (!partners.Contains(draft.PartnerName)) partners.Add(draft.PartnerName);
        }
        if (sent.Count == 0)
        {
            MessageBox.Show(this, "전송할 품목이 없습니다.", "주문장 전송");
            return;
        }
        // Example: partners A, B and C give "A 외 2곳"; a single partner is shown by name alone.
        var who = partners.Count == 1 ? partners[0] : $"{partners[0]} 외 {partners.Count - 1}곳";
        // The delivery-order page is told to open on the earliest DeliveryDate among the rows that
        // were sent.
        DeliveryOrderPage.ShowDateOnOpen = sent.Min(r => r.DeliveryDate);
        _checked.Clear();
        UpdateSelColumn();
        MessageBox.Show(this, $"{who} 매출 {ids.Count}건({sent.Count}품목)을 주문장으로 보냈습니다.\n(다시 보내면 이전 전송분은 교체됩니다)",
            "주문장 전송");
    }

    private void OpenPartnerStatement()
    {
        var partner = ResolveTargetPartner();
        if (partner is null)
        {
            MessageBox.Show(this, "거래 줄이나 거래처(F3)를 먼저 선택하세요.", PartnerStatementRenderer.DocName(_kind));
            return;
        }
        using var form = new PartnerStatementForm(_db, _kind, partner);
        form.ShowDialog(this);
    }

    private void OpenBatchStatement()
    {
        using var form = new BatchStatementForm(_db, _kind);
        form.ShowDialog(this);
    }

    private void OpenStatement()
    {
        // Uses only the current row, not the checked set.
        var id = CurrentTransactionId();
        if (id is null)
        {
            MessageBox.Show(this, "거래명세서를 출력할 매출 건을 선택하세요.", "알림");
            return;
        }
        var draft = _db.GetTransaction(id.Value);
        if (draft is null)
        {
            MessageBox.Show(this, "선택한 거래를 찾을 수 없습니다.", "알림");
            return;
        }
        // A test hook receives the loaded draft in place of the print form.
        if (OpenStatementForTest is { } hook)
        {
            hook(draft);
            return;
        }
        using var form = new StatementPrintForm(_db, draft);
        form.ShowDialog(this);
    }

    /// <summary>두 건 이상 체크·선택했으면 일괄 인쇄, 아니면 한 건 명세서를 연다.</summary>
    private void OpenStatementOrBatch()
    {
        var ids = BatchTargetIds();
        // Only two or more ids switch to batch printing. A single checked id still opens the
        // statement for the current row, which may be a different transaction.
        if (ids.Count >= 2)
        {
            PrintStatementBatch(ids, false);
            return;
        }
        OpenStatement();
    }

    private StatementPrintForm.QrMissingChoice AskBatchQrMissing(string message)
    {
        if (BatchQrMissingPromptForTest is { } hook) return hook(message);
        var answer = MessageBox.Show(this, message + "\n\n[예] 다시 시도   [아니요] QR 없이 인쇄   [취소] 안 함",
            "거래명세서 일괄 인쇄 · QR", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        // Yes maps to Retry and No maps to WithoutQr. Cancel, or closing the box, maps to Cancel.
        return answer == DialogResult.No ? StatementPrintForm.QrMissingChoice.WithoutQr
             : answer == DialogResult.Yes ? StatementPrintForm.QrMissingChoice.Retry
             : StatementPrintForm.QrMissingChoice.Cancel;
    }

    /// <summary>체크·선택한 매출 전표의 거래명세서를 한 번에 인쇄하거나 미리 본다.</summary>
    private void PrintStatementBatch(IReadOnlyList<long> ids, bool preview)
    {
        var drafts = new List<TransactionDraft>();
        Cursor.Current = Cursors.WaitCursor;
        foreach (var id in ids)
        {
            var d = _db.GetTransaction(id);
            // Ids that fail to load, and transactions that are not sales, are dropped without
            // notice. The count in the messages reflects only the kept drafts.
            if (d is not null && d.Kind == TransactionKind.Sale) drafts.Add(d);
        }
        if (drafts.Count == 0)
        {
            MessageBox.Show(this, "인쇄할 매출을 체크(☑)하거나 선택하세요.", "거래명세서 일괄 인쇄");
            return;
        }
        using var batch = new StatementBatchPrint(_db, drafts);
        LastBatchForTest = batch;
        // A null result means the printer dialog was cancelled, so nothing is printed.
        var preselected = EnsureStatementPrinter(batch.Document);
        if (preselected is null) return;
        Cursor.Current = Cursors.WaitCursor;
        string? batchProblem;
        try
        {
            // Configure reports a problem as a string and null when there is none. A problem is
            // only shown as a warning in the confirmation text; it does not stop printing. A
            // thrown exception does stop it.
            batchProblem = batch.Configure();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "프린터 설정을 읽지 못했습니다.\n" + ex.Message, "거래명세서 일괄 인쇄");
            return;
        }
        if (!preview)
        {
            var heading = $"거래명세서 {drafts.Count}건(거래처 {batch.PartnerCount}곳)을 [{preselected}]으로 인쇄합니다.";
            var body = "양식: " + batch.PaperName
                       + " · 전표마다 새 장에서 시작합니다(장 번호·전잔액은 건마다)."
                       + (batchProblem == null ? "" : "\n\n⚠ " + batchProblem);
            // The answer can turn a print request into a preview.
            var choice = AskBatchPrint(heading, body);
            if (choice == BatchPrintChoice.Cancel) return;
            preview = choice == BatchPrintChoice.Preview;
        }
        // The shipment check runs only for real printing, never for a preview.
        if (!preview && !ShipmentCheck.BeforePrint(this, _db, drafts)) return;
        // 일괄에도 QR을 붙인다.
        UseWaitCursor = true;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            batch.PublishToCloud();
            // Allows at most five prompts. Example: if some statements still lack a QR after the
            // fifth Retry, attempt reaches 5, the loop ends and printing goes ahead with the
            // remaining statements still lacking QR codes.
            for (int attempt = 0; attempt < 5 && batch.Unpublished > 0; attempt++)
            {
                var choice = AskBatchQrMissing(
                    $"{drafts.Count}건 중 {batch.Unpublished}건의 명세서 QR을 만들지 못했습니다.\n" +
                    "QR 없이 인쇄하면 받는 곳에서 QR로 열 수 없습니다.");
                if (choice == StatementPrintForm.QrMissingChoice.Cancel) return;
                if (choice == StatementPrintForm.QrMissingChoice.WithoutQr)
                {
                    // QR 없이 인쇄한 건수도 로그에 남긴다.
                    StatementQr.Log("일괄 인쇄", $"QR없이 {batch.Unpublished}건", 0);
                    break;
                }
                Cursor.Current = Cursors.WaitCursor;
                batch.PublishToCloud();
            }
            if (preview) batch.ShowPreview(this);
            else batch.Print();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "인쇄하지 못했습니다.\n" + ex.Message, "거래명세서 일괄 인쇄");
        }
        finally
        {
            UseWaitCursor = false;
        }
        // Checks are cleared only when the batch reports it actually went to the printer. A
        // preview, a cancellation or a failed print keeps them.
        if (batch.PrintedToPrinter && _checked.Count > 0)
        {
            // 이 전표(들)을 출력함에 넣었다 — 체크를 비워 다시 누르지 않게 한다.
            _checked.Clear();
            UpdateSelColumn();
        }
    }
    /// <summary>거래명세서 프린터. 이전에 고른 것이 있으면 그대로 쓰고, 없으면 윈도 대화상자를 한 번만 연다.</summary>
    private string? EnsureStatementPrinter(System.Drawing.Printing.PrintDocument document)
    {
        // The printer name is stored under the setting key "printer_거래명세서". Any non-empty saved
        // name is returned without showing a dialog.
        var saved = PrintSupport.SavedPrinter(_db, "printer_거래명세서");
        if (saved.Length > 0) return saved;
        using var pd = PrintSupport.CreatePrintDialog(document);
        // Cancelling the dialog saves nothing, so the dialog appears again next time.
        if (pd.ShowDialog(this) != DialogResult.OK) return null;
        // The name is read back from the document's settings after the dialog has edited them,
        // then stored so later batches skip the dialog.
        saved = document.PrinterSettings.PrinterName;
        _db.SaveSetting("printer_거래명세서", saved);
        return saved;
    }

    private BatchPrintChoice AskBatchPrint(string heading, string text)
    {
        // The test hook sees only the heading, not the body text.
        if (BatchPrintPromptForTest is { } hook) return hook(heading);
        try
        {
            var btnPrint = new TaskDialogButton("인쇄");
            var btnPreview = new TaskDialogButton("미리보기");
            var btnCancel = new TaskDialogButton("취소");
            var dlg = new TaskDialogPage
            {
                Caption = "거래명세서 일괄 인쇄",
                Heading = heading,
                Text = text,
                Icon = TaskDialogIcon.Information,
                AllowCancel = true,
                Buttons = { btnPrint, btnPreview, btnCancel },
                DefaultButton = btnPrint,
            };
            // Closing the dialog returns none of the three buttons, which falls through to Cancel.
            var result = TaskDialog.ShowDialog(this, dlg);
            return result == btnPrint ? BatchPrintChoice.Print
                 : result == btnPreview ? BatchPrintChoice.Preview : BatchPrintChoice.Cancel;
        }
        catch (Exception)
        {
            // If the task dialog cannot be shown, a plain message box asks the same question: Yes
            // means print, No means preview, and anything else cancels.
            var answer = MessageBox.Show(this, heading + "\n" + text + "\n\n[예] 인쇄   [아니요] 미리보기   [취소] 인쇄 안 함",
                "거래명세서 일괄 인쇄", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            return answer == DialogResult.Yes ? BatchPrintChoice.Print
                 : answer == DialogResult.No ? BatchPrintChoice.Preview : BatchPrintChoice.Cancel;
        }
    }
}
