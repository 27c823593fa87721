/*
 * Handles the ledger page's bulk actions on rows: grouping sale transactions into one tax invoice,
 * undoing invoice links, copying a cell, and deleting several transactions, payments and drafts at
 * once, plus internal hooks for tests. Issuing and deletion both start from the batch targets
 * (BatchTargetIds) and fall back to the current or right-clicked row when nothing is checked. Each
 * flow checks its preconditions before anything is written: one partner only, nothing already
 * invoiced, no closed period, no locked payments, read-only mode. Confirmations go through the
 * *ForTest delegates when set, otherwise a MessageBox. Successful runs end by reloading rows or
 * refreshing the balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    private void IssueTaxInvoice()
    {
        // 체크한 거래(없으면 선택한 거래처의 표시된 매출 전체)를 한 장의 세금계산서로 묶는다
        var ids = BatchTargetIds();
        if (ids.Count == 0)
        {
            if (SelectedPartnerId() is null)
            {
                MessageBox.Show(this, "세금계산서로 묶을 거래를 체크(☑)하거나 왼쪽에서 거래처를 선택하세요.", "세금계산서");
                return;
            }
            // Fallback when nothing is checked: every grid row whose transaction id resolves is
            // taken, and rows without one drop out through OfType<long>.
            var onAll = _grid.Rows.Cast<DataGridViewRow>().Select(RowTransactionId).OfType<long>().ToList();
            if (onAll.Count == 0)
                return;
            if (MessageBox.Show(this, $"{_selectedPartner?.Name}의 기간({_from.Value:yyyy-MM-dd}~{_to.Value:yyyy-MM-dd}) 매출 {onAll.Count}건을 모두 넣을까요?",
                    "세금계산서", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            ids = onAll;
        }
        // Ids whose transaction no longer loads are dropped, and the rest are sorted by date so
        // the invoice lists items in order.
        var drafts = ids.Select(_db.GetTransaction).OfType<TransactionDraft>().OrderBy(t => t.Date).ToList();
        // 이미 발행한 거래는 한 번 더 묶지 않는다
        var already = _db.GetInvoicedTransactionIds(drafts.Select(t => t.Id), null);
        if (already.Count > 0)
        {
            // Shows at most four MM-dd dates, with an ellipsis when more exist; for example, 6
            // already-issued rows give four dates followed by "…".
            var sample = string.Join(", ", drafts.Where(t => already.Contains(t.Id)).Take(4)
                .Select(t => t.Date.ToString("MM-dd")));
            var message = $"⛔ {already.Count}건({sample}{(already.Count > 4 ? "…" : "")})은 이미 세금계산서를 발행한 거래입니다.\n"
                          + (drafts.Count > already.Count ? "이 거래는 빼고 나머지만 발행할까요?\n" : "")
                          + "(다시 발행하려면 우클릭 → [세금계산서 발행 이력 풀기])";
            // If every draft was already invoiced, only an OK notice is shown and nothing is
            // issued; otherwise a Yes/No lets the user continue without those rows.
            if (drafts.Count == already.Count)
            {
                (AskForTest ?? (t => MessageBox.Show(this, t, "세금계산서 — 이미 발행", MessageBoxButtons.OK, MessageBoxIcon.Warning)))(message);
                return;
            }
            if ((AskForTest ?? (t => MessageBox.Show(this, t, "세금계산서 — 이미 발행", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)))(message)
                != DialogResult.Yes)
                return;
            drafts = drafts.Where(t => !already.Contains(t.Id)).ToList();
        }
        // The counted partners come from the remaining drafts, so checked rows from two partners
        // stop here even after already-issued rows are removed.
        var partnerIds = drafts.Select(t => t.PartnerId).Distinct().ToList();
        if (partnerIds.Count != 1)
        {
            MessageBox.Show(this, "한 거래처의 거래만 한 장으로 묶을 수 있습니다 — 거래처를 하나만 선택해 체크해 주세요.", "세금계산서");
            return;
        }
        var partner = _db.GetPartner(partnerIds[0]);
        if (partner is null)
            return;
        // When a test hook is set, it gets the final draft list instead of the dialog, and the
        // checks are left as they were.
        if (IssueForTest is { } issue)
        {
            issue(drafts);
            return;
        }
        using var dialog = new TaxInvoiceIssueDialog(_db, partner, drafts, null, null);
        // Checks are cleared and rows reloaded only when the dialog returns OK, so a cancelled
        // dialog keeps the selection.
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _checked.Clear();
            LoadRows();
        }
    }

    private void ResetInvoiceHistory()
    {
        // Runs only on the sales ledger; on any other kind it does nothing.
        if (_kind != TransactionKind.Sale)
            return;
        // 선택(없으면 커서 행)한 거래가 묶인 계산서를 찾아 연결을 끊는다.
        // 이 거래와 함께 묶인 다른 거래의 연결도 같이 풀린다 — 다시 발행하려면 어차피 한 표로 묶어야 하므로.
        var ids = BatchTargetIds();
        if (ids.Count == 0)
        {
            var current = CurrentTransactionId();
            if (current is { } one)
                ids = new List<long> { one };
        }
        // Each invoice linked to any chosen transaction is found, so every transaction bundled on
        // the same invoice is released as well.
        var invoiceIds = _db.GetLinkedInvoiceIds(ids);
        if (invoiceIds.Count == 0)
        {
            (AskForTest ?? (t => MessageBox.Show(this, t, "발행 이력 해제")))("선택한 거래에는 세금계산서 발행 이력이 없습니다.");
            return;
        }
        // The very wide date range fetches all invoices, which are then narrowed to the linked
        // ids.
        var invoices = _db.GetTaxInvoices(new DateTime(1900, 1, 1), new DateTime(2999, 12, 31)).Where(x => invoiceIds.Contains(x.Id)).ToList();
        // Only invoices with a non-empty MgtKey that are still in issued status count as
        // electronic; every other linked invoice is treated as a ledger-only record.
        var electronic = invoices.Where(x => x.MgtKey.Length > 0 && x.Status == "발행").ToList();
        var ledgerOnly = invoices.Except(electronic).ToList();
        // Counts distinct live-linked transactions across the invoices, so it can exceed ids.Count
        // when other transactions share an invoice.
        var linkedCount = invoiceIds.SelectMany(_db.GetLiveTaxInvoiceLinks).Distinct().Count();
        var body = $"계산서 {invoices.Count}장(거래 {linkedCount}건)의 발행 이력을 풀까요?"
                   + (linkedCount > ids.Count ? $"\n(함께 묶인 거래 {linkedCount - ids.Count}건도 같이 풀림)" : "")
                   + (ledgerOnly.Count > 0 ? $"\n· 장부 기록 {ledgerOnly.Count}장 → 목록에서 '취소'로 변경" : "")
                   + (electronic.Count > 0 ? $"\n· ⚠ 전자발행된 계산서 {electronic.Count}장(승인번호 {string.Join(", ", electronic.Take(2).Select(x => x.ApprovalNo))})은 홈택스에 그대로 남습니다. 먼저 [발행취소]나 수정발행을 마친 경우에만 푸세요." : "");
        // The default button is the second one (No), and the icon becomes a warning when
        // electronic invoices are involved.
        if ((AskForTest ?? (t => MessageBox.Show(this, t, "세금계산서 발행 이력 해제", MessageBoxButtons.YesNo,
                electronic.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)))(body) != DialogResult.Yes)
            return;
        foreach (var x in invoices)
        {
            // Invoices already cancelled are not saved again, but they are still unlinked;
            // invoices with a MgtKey also get a note in NtsState.
            if (x.Status != "취소")
                _db.SaveTaxInvoice(x with { Status = "취소", NtsState = x.MgtKey.Length > 0 ? "바로장부 밖에서 취소(발행 이력 해제)" : x.NtsState });
            _db.UnlinkTaxInvoice(x.Id);
        }
        // The activity log records invoice, electronic and transaction counts before the grid
        // reloads.
        _db.LogActivity("세금계산서", "세금계산서", $"발행 이력 풀기: 계산서 {invoices.Count}장(전자 {electronic.Count}) · 거래 {linkedCount}건");
        LoadRows();
    }

    /// <summary>테스트 전용 — 우클릭 메뉴의 '발행 이력 풀기'와 같은 경로를 실행한다.</summary>
    internal void ResetInvoiceHistoryForTest(params long[] ids)
    {
        // Replaces the checked set with the given ids so the real path sees exactly those targets.
        _checked.Clear();
        _checked.UnionWith(ids);
        ResetInvoiceHistory();
    }

    /// <summary>테스트 전용 — 체크한 거래로 '세금계산서 발행'과 같은 경로를 실행한다.</summary>
    internal void IssueTaxInvoiceForTest(params long[] ids)
    {
        // Same setup as above, then runs the issue flow on those ids.
        _checked.Clear();
        _checked.UnionWith(ids);
        IssueTaxInvoice();
    }

    /// <summary>현재 행의 거래처를 좌측 목록에서 잡는다(우클릭 메뉴 '거래만 보기').</summary>
    private void FilterToRowPartner()
    {
        // Shows a prompt when there is no target partner; otherwise hands it to SelectPartner.
        var target = ResolveTargetPartner();
        if (target is null)
        {
            MessageBox.Show(this, "행을 먼저 선택하세요.", "거래처 필터");
            return;
        }
        SelectPartner(target);
    }

    /// <summary>우클릭한 칸(없으면 현재 칸)의 값을 클립보드에 복사한다.</summary>
    private void CopyCurrentCell()
    {
        // Empty text is skipped because Clipboard.SetText throws on an empty string.
        var text = ActionCellText();
        if (text.Length > 0)
            Clipboard.SetText(text);
    }

    /// <summary>
    /// Uses the right-clicked cell only when its row and column are still inside the grid;
    /// otherwise the current cell is used, and a missing cell or value yields an empty string.
    /// </summary>
    private string ActionCellText() => ((_menuCell is { } p) && p.Row >= 0 && p.Row < _grid.Rows.Count && p.Col >= 0 && p.Col < _grid.Columns.Count
            ? _grid.Rows[p.Row].Cells[p.Col]
            : _grid.CurrentCell)?.Value?.ToString() ?? "";

    /// <summary>선택한 행을 거래 건(queue)·수금/지급 건(payQueue)·임시저장 건(draftQueue)으로 나눠 중복 없이 보이는 순서대로 모은다.</summary>
    private (List<long> queue, List<PaymentRecord> payQueue, List<long> draftQueue) CollectBatchDeleteTargets()
    {
        // Transactions come from the batch targets, but payments and drafts are gathered only when
        // two or more rows are dragged-selected. The rows are visited in row-index order, and the
        // HashSets drop repeated ids.
        var queue = BatchTargetIds();
        var payQueue = new List<PaymentRecord>();
        var seenPay = new HashSet<long>();
        var draftQueue = new List<long>();
        var seenDraft = new HashSet<long>();
        if (_grid.SelectedRows.Count >= 2)
            foreach (var r in _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index))
                switch (r.Tag)
                {
                    // A payment is queued only the first time its Id is seen.
                    case PaymentRecord pay when seenPay.Add(pay.Id):
                        payQueue.Add(pay);
                        break;
                    default:
                        // A non-payment row is queued as a draft only when DraftIdOf returns an
                        // id; other rows are ignored here.
                        if (DraftIdOf(r) is { } did && seenDraft.Add(did))
                            draftQueue.Add(did);
                        break;
                }
        return (queue, payQueue, draftQueue);
    }

    /// <summary>
    /// Recounts all three queues and is used to decide between the batch and single delete paths.
    /// </summary>
    private int TotalBatchDeleteCount()
    {
        var (queue, payQueue, draftQueue) = CollectBatchDeleteTargets();
        return queue.Count + payQueue.Count + draftQueue.Count;
    }

    private void WarnBatchDelete(string text)
    {
        // A test hook gets the warning text instead of a modal box.
        if (BatchDeleteWarnForTest is { } test)
            test(text);
        else
            MessageBox.Show(this, text, "선택 건 일괄 삭제", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>체크(또는 드래그로 선택)한 거래·수금/지급·임시저장 건을 한 번에 지운다. 마감된 거래나 잠긴 수금/지급이 있으면 멈추고, 세금계산서 발행 거래와 남는 연결 금액은 확인 창에 밝힌다.</summary>
    private void DeleteBatchSelection()
    {
        var (queue, payQueue, draftQueue) = CollectBatchDeleteTargets();
        var total = queue.Count + payQueue.Count + draftQueue.Count;
        // No targets at all produces a prompt and no deletion.
        if (total == 0)
        {
            MessageBox.Show(this, "삭제할 거래를 먼저 선택하세요.", "선택 건 일괄 삭제");
            return;
        }
        // 단건 선택(클릭 1건 + 체크 없음)은 기존 단건 삭제 경로 그대로
        if (total == 1 && queue.Count <= 1 && payQueue.Count <= 1 && draftQueue.Count <= 1)
        {
            // Moves the cursor to the one queued transaction so the single path acts on it. An
            // InvalidOperationException from setting CurrentCell is ignored, and _menuCell is then
            // cleared.
            if (queue.Count == 1 && _rowById.TryGetValue(queue[0], out var row))
                try { _grid.CurrentCell = row.Cells["Date"]; } catch (InvalidOperationException) { }
            _menuCell = null;
            DeleteSelectedSingle();
            return;
        }
        // Read-only mode blocks batch deletion before any lookups.
        if (AppMode.ReadOnly)
        {
            WarnBatchDelete("지금은 조회만 가능합니다(사용 기간 종료). 사용 기간을 연장하면 삭제할 수 있습니다.");
            return;
        }
        // Each queued transaction is checked against the closing date. The first one dated on or
        // before it stops the whole batch before anything is deleted, and ids that no longer load
        // are skipped.
        var closedUntil = _db.GetLedgerClosedUntil();
        var txs = new List<TransactionDraft>(queue.Count);
        foreach (var id in queue)
            if (_db.GetTransaction(id) is { } tx)
            {
                if (closedUntil is { } closed && tx.Date.Date <= closed)
                {
                    WarnBatchDelete($"{closed:yyyy-MM-dd}까지 마감된 거래({tx.Date:yyyy-MM-dd} {tx.PartnerName})가 포함되어 삭제할 수 없습니다.");
                    return;
                }
                txs.Add(tx);
            }
        foreach (var pay in payQueue)
        {
            // Any locked payment also stops the batch before deletion, showing the lock reason.
            if (PaymentEditDialog.LockReason(_db, pay) is { } lockMessage)
            {
                WarnBatchDelete(lockMessage);
                return;
            }
        }
        // Ends silently when every queued transaction vanished and there are no payments or
        // drafts.
        if (txs.Count + payQueue.Count + draftQueue.Count == 0)
            return;

        var kindName = _kind == TransactionKind.Sale ? "수금" : "지급";
        var parts = new List<string>();
        var txTotal = txs.Sum(t => t.Lines.Sum(l => l.Amount));
        if (txs.Count > 0)
            parts.Add($"거래 {txs.Count}건 ({UiHelpers.Money(txTotal)}원)");
        // Payment amounts sum all parts of each payment's group, not just the selected row.
        var payTotal = payQueue.Sum(p => PaymentGroups.Parts(_db, p).Sum(x => x.Amount));
        if (payQueue.Count > 0)
            parts.Add($"{kindName} {payQueue.Count}건 ({UiHelpers.Money(payTotal)}원)");
        if (draftQueue.Count > 0)
            parts.Add($"임시저장 {draftQueue.Count}건");

        // 앞에서부터 3건까지 날짜·거래처·금액 미리보기
        var previews = new List<string>();
        // The preview shows up to three lines, transactions first with payments filling the rest.
        // For example, 2 transactions and 5 payments give 2+1 lines and then "외 4건" out of 7.
        // Drafts are counted but never previewed.
        foreach (var t in txs.Take(3))
            previews.Add($"· {t.Date:yyyy-MM-dd} {t.PartnerName} — {UiHelpers.Money(t.Lines.Sum(l => l.Amount))}원");
        foreach (var p in payQueue.Take(3 - previews.Count))
        {
            var paySum = PaymentGroups.Parts(_db, p).Sum(x => x.Amount);
            previews.Add($"· {p.Date:yyyy-MM-dd} {kindName} — {UiHelpers.Money(paySum)}원");
        }
        var totalCount = txs.Count + payQueue.Count + draftQueue.Count;
        if (totalCount > previews.Count && previews.Count > 0)
            previews.Add($"외 {totalCount - previews.Count}건");

        // 선택하지 않은 연결 수금/지급 금액 — 삭제 뒤에도 남는다는 것을 미리 밝힌다
        var selectedPayIds = payQueue.SelectMany(p => PaymentGroups.Parts(_db, p)).Select(x => x.Id).ToHashSet();
        decimal linkedLeft = 0;
        foreach (var tx in txs)
            linkedLeft += _db.GetPaymentsByTransaction(tx.Id).Where(p => !selectedPayIds.Contains(p.Id)).Sum(p => p.Amount);
        // Invoice marks are counted only for sales with at least one transaction.
        var invoiceMarks = _kind == TransactionKind.Sale && txs.Count > 0 ? _db.GetTaxInvoiceMarks(txs.Select(t => t.Id).ToHashSet()).Count : 0;
        var message = $"선택한 {string.Join(" + ", parts)} (총 {totalCount}건)을 삭제할까요?\n"
            + (previews.Count > 0 ? string.Join("\n", previews) + "\n" : "")
            + "삭제한 기록은 되돌릴 수 없습니다."
            + (invoiceMarks > 0 ? $"\n⚠ 세금계산서 발행 거래 {invoiceMarks}건 포함" : "")
            + (linkedLeft != 0 ? $"\n⚠ 연결된 {kindName} {UiHelpers.Money(linkedLeft)}원은 남습니다." : "");
        // A test hook answers with a bool instead of the dialog, which defaults to No.
        if (!(ConfirmDeleteForTest?.Invoke(message) ?? MessageBox.Show(this, message, "선택 건 일괄 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                == DialogResult.Yes))
            return; // 기본 선택은 '아니오' — Enter만 눌러도 닫히게
        // Deletes run in order: transactions, then payments, then drafts. A read-only or
        // closed-ledger exception stops the rest, and deletions already done are not undone here.
        // Checks are still reset and the balance refreshed afterwards.
        try
        {
            foreach (var tx in txs)
                _db.DeleteTransaction(tx.Id);
            foreach (var pay in payQueue)
                PaymentEditDialog.ConfirmAndDelete(this, _db, _kind, pay, false, _ => { });
            foreach (var d in draftQueue)
                _db.DeleteDraftTransaction(d);
        }
        catch (Exception ex) when (ex is ReadOnlyModeException or LedgerClosedException)
        {
            WarnBatchDelete(ex.Message);
        }
        ResetChecks();
        RefreshBalance();
    }

    private void DeleteSelected()
    {
        // A remembered right-click cell always forces the single path; otherwise two or more
        // targets go to batch deletion.
        if (!_menuCell.HasValue && TotalBatchDeleteCount() >= 2)
        {
            DeleteBatchSelection();
            return;
        }
        DeleteSelectedSingle();
    }

    /// <summary>선택(없으면 커서 행)한 임시저장·수금/지급·거래 건 하나를 지운다.</summary>
    private void DeleteSelectedSingle()
    {
        // Precedence is draft row, then payment row, then transaction.
        if (CurrentDraftId() is not null)
        {
            DeleteDraftSelected();
            return;
        }
        if (CurrentPayment() is { } pay)
        {
            DeletePaymentRow(pay);
            return;
        }
        var id = CurrentTransactionId();
        if (id is null)
        {
            MessageBox.Show(this, "삭제할 거래를 선택하세요.", "거래 삭제");
            return;
        }
        var t = _db.GetTransaction(id.Value);
        if (t is null)
            return;
        var total = t.Lines.Sum(x => x.Amount);
        // Payments linked to the transaction are summed so the prompt can warn that they remain
        // after deletion.
        var paidOf = _db.GetPaymentsByTransaction(id.Value).Sum(p => p.Amount);
        var message = $"{t.Date:yyyy-MM-dd} {t.PartnerName} — {UiHelpers.Money(total)}원 ({t.Lines.Count}품목)\n"
            + "이 거래를 삭제할까요? 되돌릴 수 없습니다."
            + (paidOf != 0 ? $"\n⚠ 연결된 {(_kind == TransactionKind.Sale ? "수금" : "지급")} {UiHelpers.Money(paidOf)}원은 남습니다." : "");
        // 기본이 '아니오' — Enter만 눌러도 안 지워진다(금액이 적힌 거래를 실수로 날리지 않게)
        if (!(ConfirmDeleteForTest?.Invoke(message) ?? MessageBox.Show(this, message, "거래 삭제", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes))
            return;
        // Deletes by id and then refreshes the balance; no closed-period check is made here.
        _db.DeleteTransaction(id.Value);
        RefreshBalance();
    }
    internal void FocusPartner(Partner partner) => SelectPartner(partner);
    /// <summary>
    /// The members below expose internal controls and private actions to tests without changing
    /// behaviour.
    /// </summary>
    internal FlowLayoutPanel ToolbarForTest => _bar;
    internal Button AddButtonForTest => _add;
    internal ListBox PartnerListForTest => _partnerList;
    internal TextBox PartnerListSearchForTest => _partnerListSearch;
    internal int PartnerPanelWidthForTest => _partnerPanelHost.Width;
    /// <summary>테스트 전용: 거래처 패널 접기/펴기 토글</summary>
    internal void TogglePartnerPanelForTest() => TogglePartnerPanel(true);
    internal Partner? SelectedPartnerForTest => _selectedPartner;
    internal void SelectPartnerForTest(Partner? partner) => SelectPartner(partner);
    internal Partner? ResolveTargetPartnerForTest() => ResolveTargetPartner();
    internal ContextMenuStrip GridMenuForTest => _gridMenu;
    internal DataGridView ExportGrid => _grid;
    internal void RunExportMenuAction(Action action) => RunMenuAction(action);
    /// <summary>
    /// Export uses the checked rows first, then the dragged selection, then the single action row,
    /// and returns an empty array when none exists.
    /// </summary>
    internal IEnumerable<DataGridViewRow> ExportSelection()
    {
        var batch = BatchTargetRows();
        if (batch.Count > 0)
            return batch;
        // 체크가 없으면 드래그로 선택한 행, 그것도 없으면 동작 대상 행 하나
        var selection = _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
        if (selection.Count > 0)
            return selection;
        return ActionRow() is { } row ? new[] { row } : Array.Empty<DataGridViewRow>();
    }
    internal DataGridView GridForTest => _grid;
    internal DataGridView DetailGridForTest => _detail;
    internal string DetailSummaryForTest => _detailSummary.Text;
    internal bool PosMenuVisibleForTest => _posMenuItem?.Available ?? false;
    /// <summary>
    /// The grid is expected to contain a Sel column.
    /// </summary>
    internal bool SelColumnVisibleForTest => _grid.Columns["Sel"]!.Visible;
    internal void PressSpaceForTest() => ToggleCheckedBySpace();
    internal void SelCellClickForTest(int rowIndex) => OnSelCellClick(rowIndex);
    internal void CheckAllForTest(bool on) => CheckAllVisible(on);
    internal void SetPeriodForTest(DateTime from, DateTime to) => SetDateRange(from, to);

    /// <summary>일괄 작업 대상 거래 ID</summary>
    internal IReadOnlyList<long> BatchTargetsForTest => BatchTargetIds();
    internal string CheckedLabelForTest => _checkedLabel.Text;
    /// <summary>Sel 컬럼 갱신</summary>
    internal void FlushSelColumnForTest() => UpdateSelColumn();
    internal void EditSelectedForTest() => EditSelected();
    internal void RegisterPaymentForTest() => RegisterPayment();
    /// <summary>
    /// Calls ConfirmAndDelete with a null! callback, whereas the batch path passes a no-op one.
    /// </summary>
    internal void DeletePaymentRowForTest(PaymentRecord payment) => PaymentEditDialog.ConfirmAndDelete(this, _db, _kind, payment, false, null!);
    internal string FooterTextForTest => $"{_countLabel.Text} {_totalLabel.Text} {_paidLabel.Text} {_outstandingLabel.Text}";
    /// <summary>바닥 줄 라벨(건수·합계·수금/지급·잔액)</summary>
    internal IReadOnlyList<Label> FooterLabelsForTest => [_countLabel, _totalLabel, _paidLabel, _outstandingLabel];
    internal PaymentRecord? CurrentPaymentForTest => CurrentPayment();
    internal void PrepareGridMenuForTest() => PrepareGridMenu();
    /// <summary>테스트 전용 — 우클릭 메뉴의 '수금/지급 수정' 실제 항목(Available/Enabled 검증용)</summary>
    internal ToolStripItem PaymentEditMenuItemForTest => _payEditMenuItem!;
}
