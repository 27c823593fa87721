/*
 * Runs the ledger grid's editing and right-click menu commands. Each command finds its target row
 * through ActionRow, which prefers the right-clicked cell in _menuCell and falls back to the
 * grid's current row. It then sorts the row by its Tag into a draft-id string, a PaymentRecord, or
 * an ordinary transaction, and calls the matching dialog or database method. Commands whose dialog
 * may save transactions read AppDb.LastSavedTransactionSeq first and pass it to
 * ShowSavedNoticeIfOutside afterwards; ViewSavedDate handles that notice's follow-up. Most
 * commands end by reloading rows through LoadRows or RefreshBalance.
 */
using System.Diagnostics;

namespace JalvaTec;

internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    /// <summary>받는 분 서명 보기 메뉴 항목(테스트용).</summary>
    internal ToolStripItem? DoorSignMenuItemForTest => _doorSignMenuItem;

    /// <summary>
    /// 입력 직후 "📅 날짜 보기"를 처리한다 — 방금 저장한 전표의 날짜로 조회를
    /// 옮겨 그 행으로 커서를 둔다.
    /// </summary>
    private void ViewSavedDate()
    {
        // Without a pending saved-notice target there is nothing to show. The notice is hidden
        // before the view moves.
        if (_savedNoticeTarget is not { } target) return;
        HideSavedNotice();

        // 저장한 전표가 있는 달 전체가 보이게 기간을 옮긴다
        var monthFrom = new DateTime(target.Date.Year, target.Date.Month, 1);
        // Adding one month and subtracting one day always lands on the month's last day. A
        // February target gives the 1st through the 28th or 29th; a December target gives the 1st
        // through the 31st.
        var monthTo = monthFrom.AddMonths(1).AddDays(-1);
        // A different partner's filter would hide the saved transaction, so the view switches to
        // all partners. If no partner is selected, or it is the transaction's partner, only the
        // date range changes.
        if (_selectedPartner is { } p && p.Id != target.PartnerId)
        {
            // Both pickers are set while the flag is on, and the flag is cleared before
            // SelectPartner(null) runs.
            _suspendReload = true; //로드를 한 번만 — SelectPartner가 끝에 1회 로드
            _from.Value = monthFrom;
            _to.Value = monthTo;
            _suspendReload = false;
            SelectPartner(null); // 전체 거래처로
        }
        else
        {
            SetDateRange(monthFrom, monthTo);
        }

        // 로드된 행에서 저장한 전표를 찾아 커서
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Only the row whose transaction id equals the saved one gets the cursor. If no loaded
            // row matches, the view keeps the new range and the cursor is left where it is.
            if (RowTransactionId(row) != target.Id) continue;
            // The grid throws InvalidOperationException when it cannot move the current cell. The
            // failure is swallowed, so the range change still stands.
            try { _grid.CurrentCell = row.Cells["Date"]; } catch (InvalidOperationException) { }
            return;
        }
    }

    /// <summary>작업 대상 행의 임시저장 id.</summary>
    private long? CurrentDraftId() => DraftIdOf(ActionRow());

    /// <summary>행의 임시저장 id(미완성 거래) — 수금/지급 행이면 없음.</summary>
    private static long? DraftIdOf(DataGridViewRow? row)
    {
        // A null or non-string Tag becomes "", which fails the prefix test and yields null.
        // DraftRowTag followed by "42" yields 42; the prefix followed by anything that isn't a
        // long also yields null.
        var tag = row?.Tag as string ?? "";
        return tag.StartsWith(DraftRowTag, StringComparison.Ordinal)
               && long.TryParse(tag[DraftRowTag.Length..], out var id) ? id : null;
    }

    /// <summary>지금 메뉴 대상이 수금/지급 행이면 그 기록.</summary>
    private PaymentRecord? CurrentPayment() => ActionRow()?.Tag as PaymentRecord;

    /// <summary>컨텍스트 메뉴 작업이 적용될 행 — 우클릭한 행이 없으면 현재 행.</summary>
    private DataGridViewRow? ActionRow()
        => _menuCell is { } mc && mc.Row >= 0 && mc.Row < _grid.Rows.Count
            ? _grid.Rows[mc.Row] : _grid.CurrentRow;

    /// <summary>
    /// The draft check comes first, then payment, then an ordinary transaction, and only the first
    /// match runs. A transaction id whose record no longer exists does nothing.
    /// </summary>
    private void EditSelected()
    {
        if (CurrentDraftId() is { } draftId) { EditDraft(draftId); return; }
        if (CurrentPayment() is { } payment) { EditPayment(payment); return; }
        if (CurrentTransactionId() is not { } txId || _db.GetTransaction(txId) is not { } tx) return;
        // 저장 뒤 알림을 띄울지 가리려 저장 순번을 떠 둔다
        long seqBefore = AppDb.LastSavedTransactionSeq;
        using var form = new TransactionEditForm(_db, tx.Kind, tx);
        // The balance is refreshed only on OK. The notice check below runs even after a cancel,
        // because the captured sequence number lets it tell whether anything was saved.
        if (form.ShowDialog(this) == DialogResult.OK) RefreshBalance();
        ShowSavedNoticeIfOutside(seqBefore);
    }

    // 놓쳐서는 안 된다 (Q&A #101) — 수금/지급 행 수정
    private void EditPayment(PaymentRecord payment)
    {
        // When the selected partner owns the payment, its name is reused without a database
        // lookup. A partner missing from the database gives an empty name.
        var partnerName = _selectedPartner is { } p && p.Id == payment.PartnerId
                          ? p.Name
                          : _db.GetPartner(payment.PartnerId)?.Name ?? "";
        using var dialog = new PaymentEditDialog(_db, _kind, partnerName, payment);
        // If the test hook ShowPaymentDialogForTest is set, it replaces the modal display.
        // Cancelling, or an OK that changed nothing (Outcome None), leaves the grid untouched.
        if ((ShowPaymentDialogForTest?.Invoke(dialog) ?? dialog.ShowDialog(this)) != DialogResult.OK
            || dialog.Outcome == PaymentEditOutcome.None) return;

        RefreshBalance(); // 잔액 재계산
        if (dialog.Outcome == PaymentEditOutcome.Saved) SelectPaymentRow(payment.Id);
        // 삭제되면 행도 사라지니 커서를 억지로 잡지 않는다
    }

    /// <summary>
    /// Refreshes only when ConfirmAndDelete reports that it deleted the payment. A declined prompt
    /// changes nothing.
    /// </summary>
    private void DeletePaymentRow(PaymentRecord payment)
    {
        if (PaymentEditDialog.ConfirmAndDelete(this, _db, _kind, payment, true))
            RefreshBalance();
    }

    /// <summary>
    /// Matches rows by the Id of their PaymentRecord Tag and moves the cursor to the first match.
    /// Like ViewSavedDate, it leaves the cursor alone when no row matches or the grid refuses the
    /// move.
    /// </summary>
    private void SelectPaymentRow(long paymentId)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is PaymentRecord p && p.Id == paymentId)
            {
                try { _grid.CurrentCell = row.Cells["Date"]; } catch (InvalidOperationException) { }
                return;
            }
        }
    }

    private void EditDraft(long draftId)
    {
        var draft = _db.GetDraftTransaction(draftId);
        // The draft may have been deleted or completed since the grid loaded. Reloading removes
        // the stale row.
        if (draft is null)
        {
            MessageBox.Show(this,
                            "이미 처리되었거나 삭제된 임시저장입니다.", "임시저장");
            LoadRows();
            return;
        }
        // 입력과 같은 새 거래 창에서 계속 입력한다(임시저장 불러오기와 동일)
        long seqBefore = AppDb.LastSavedTransactionSeq;
        // The form gets a copy with Id 0, so the draft's own id is not carried into the record
        // being edited. The link back to the draft goes through MarkAsDraftSource instead.
        using var form = new TransactionEditForm(_db, draft.Kind, draft with { Id = 0 });
        form.MarkAsDraftSource(draftId);
        // The draft is deleted only when the form returns OK and did not keep the entry as a
        // draft. Cancelling leaves the draft in place.
        if (form.ShowDialog(this) == DialogResult.OK && !form.KeptAsDraftForTestOrCaller())
            _db.DeleteDraftTransaction(draftId);
        LoadRows();
        ShowSavedNoticeIfOutside(seqBefore); // 불러온 건의 거래 보기
    }

    private void SendToPos()
    {
        // Checked rows take priority, and the current row is used only when nothing is checked.
        var ids = BatchTargetIds();
        if (ids.Count == 0 && CurrentTransactionId() is { } one) ids.Add(one);
        if (ids.Count == 0)
        {
            MessageBox.Show(this,
                            "핸드터미널로 보낼 매입을 선택하세요.", "핸드터미널 전송");
            return;
        }
        // 한 번 입력하면 끝 — 이미 보낸 매입을 다시 보내면 포스에 중복으로 쌓인다
        var alreadySent = _db.GetPosSentTransactionIds();
        // Counts how many chosen ids are already in the sent set. With 3 chosen and 1 already
        // sent, dupCount is 1 and the warning asks first; any answer but Yes stops here.
        var dupCount = ids.Count(alreadySent.Contains);
        if (dupCount > 0
            && MessageBox.Show(this,
                               $"이미 보낸 매입 {dupCount}건이 있습니다. 다시 보내면 포스에 중복으로 쌓입니다.\n"
                               + "그래도 보낼까요?",
                               "이미 보낸 매입", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // Ids whose transaction has since disappeared are dropped. If none remain, the user is
        // told and no dialog opens.
        var txs = ids.Select(_db.GetTransaction).Where(t => t is not null)
                     .Select(t => t!).ToList();
        if (txs.Count == 0)
        {
            MessageBox.Show(this,
                            "보낼 매입을 찾지 못했습니다.", "핸드터미널 전송");
            return;
        }
        using var dialog = new PosSendDialog(_db, txs);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // A successful send clears the checks so the same purchases are not picked again by
            // accident.
            _checked.Clear();
            LoadRows();
        }
    }

    // 놓쳐서는 안 된다 (Q&A #155) — 같은 날·같은 거래처 매출 전표 합치기:
    // 선택한 전표나 임시(미완성) 줄을 기존 전표에 합쳐 한 건이 되게 한다(매출 전용).
    private void MergeIntoSameDay()
    {
        // A draft row wins. The transaction id is looked up only when the row is not a draft, so
        // at most one of draftId and txId is set.
        var draftId = CurrentDraftId();
        var txId = draftId is null ? CurrentTransactionId() : null;
        var src = draftId is { } d ? _db.GetDraftTransaction(d)
                  : txId is { } t ? _db.GetTransaction(t) : null;
        // Rejects rows with no loadable source and sources that are not sales, such as a purchase
        // reached through a draft.
        if (src is null || src.Kind != TransactionKind.Sale)
        {
            MessageBox.Show(this,
                            "합칠 매출 전표(또는 📝임시 줄)를 선택해 주세요.", "전표 합치기");
            return;
        }
        // Only real transactions are checked for locks and linked payments; draft sources skip
        // this check.
        if (txId is { } srcId && (_db.GetAppendLockedTransactionIds([srcId]).Count > 0
                                  || _db.CountPaymentsForTransaction(srcId) > 0))
        {
            MessageBox.Show(this,
                            "수금·세금계산서·유통이력이 연결된 전표는 합칠 수 없습니다.", "전표 합치기");
            return;
        }
        var date = src.Date.Date;
        // Candidates are the partner's same-day sales, excluding the source itself. For a draft
        // source the comparison uses 0.
        var candidates = _db.GetLedgerRows(TransactionKind.Sale, src.PartnerId, date, date)
                            .Where(r => r.Kind == TransactionKind.Sale && r.Id != (txId ?? 0)
                                        && r.TotalAmount >= 0) // 거꾸로 친 음수 전표는 대상에서 뺀다
                            .ToList();
        var locked = _db.GetAppendLockedTransactionIds(candidates.Select(r => r.Id));
        // Locked candidates cannot receive lines. Of the rest, the one with the smallest Id
        // becomes the target.
        var target = candidates.Where(r => !locked.Contains(r.Id)).OrderBy(r => r.Id).FirstOrDefault();
        // Sums the source's line amounts for the confirmation text only; the merge itself appends
        // lines unchanged.
        var moving = src.Lines.Sum(l => l.Amount);

        if (target is not null) // 기존 전표에 합친다
        {
            if (MessageBox.Show(this,
                                $"{src.PartnerName} {date:MM-dd} 전표({UiHelpers.Money(target.TotalAmount)}원)에 "
                                + $"{(draftId is not null ? "📝임시 " : "")}{src.Lines.Count}품목"
                                + $"({UiHelpers.Money(moving)}원)을 합칠까요?\n"
                                + (draftId is not null
                                    ? "임시저장 행은 사라집니다."
                                    : "기존 전표는 휴지통으로 이동합니다(30일 보관)."),
                                "전표 합치기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Lines are appended before the source is removed, so a failed append (a result of 0
            // or less) leaves the source intact.
            if (CornerTools.AppendLines(_db, target.Id, src.Lines, src.Memo) <= 0)
            {
                MessageBox.Show(this,
                                "합치지 못했습니다(그 전표가 지워졌거나 잠겼습니다).", "전표 합치기");
                return;
            }
            // A draft source is deleted outright. A transaction source goes through
            // DeleteTransaction, which the prompt above describes as moving it to the trash.
            if (draftId is { } dd) _db.DeleteDraftTransaction(dd);
            else if (txId is { } ti) _db.DeleteTransaction(ti);
            LoadRows();
            MessageBox.Show(this,
                            $"✔ 한 전표로 합쳤습니다 — {src.PartnerName} {date:MM-dd}",
                            "전표 합치기");
        }
        else // 기존 전표가 없으면 📝임시 두 건을 한 건으로 합친다
        {
            // Without a transaction to merge into, other same-day sale drafts for the partner are
            // looked up, excluding the source draft.
            var drafts = _db.GetDraftLedgerRows(TransactionKind.Sale, src.PartnerId, date, date)
                            .Where(r => r.Id != draftId.GetValueOrDefault()).OrderBy(r => r.Id).ToList();
            // A transaction source always stops here, because merging two drafts needs a draft
            // source. It also stops when no other draft exists or the first one has vanished.
            if (draftId is null || drafts.Count == 0 || _db.GetDraftTransaction(drafts[0].Id) is not { } other)
            {
                MessageBox.Show(this,
                                $"{date:MM-dd}에 {src.PartnerName}의 다른 매출 전표가 없어 합칠 곳이 없습니다.",
                                "전표 합치기");
                return;
            }
            if (MessageBox.Show(this,
                                $"{src.PartnerName} {date:MM-dd} 📝임시 두 건을 한 건으로 합칠까요?",
                                "전표 합치기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // The other draft's lines come first, followed by the source's. For example, 2 lines
            // plus 3 lines saves a 5-line draft under drafts[0].Id. The source draft is deleted
            // only after this save.
            _db.SaveDraftTransaction(other with { Lines = [.. other.Lines, .. src.Lines] }, drafts[0].Id);
            _db.DeleteDraftTransaction(draftId.Value);
            LoadRows();
            MessageBox.Show(this,
                            $"✔ 📝임시 두 건을 한 건으로 합쳤습니다 — {src.PartnerName} {date:MM-dd}",
                            "전표 합치기");
        }
    }

    // 임시저장 행 삭제
    private void DeleteDraftSelected()
    {
        // Payment and transaction rows have no draft id, so they get this message.
        if (CurrentDraftId() is not { } id)
        {
            MessageBox.Show(this,
                "삭제할 임시저장 줄(📝임시)을 선택하세요.", "임시저장 삭제");
            return;
        }
        if (MessageBox.Show(this,
                            "선택한 임시저장을 삭제할까요? (장부 금액에는 영향 없음)",
                            "임시저장 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // Only the draft record is removed; per the prompt, ledger amounts are unaffected.
        _db.DeleteDraftTransaction(id);
        LoadRows();
    }

    private long? CurrentTransactionId()
    {
        var row = ActionRow();
        // Returns null when there is no target row at all, for example on an empty grid.
        return row is null ? null : RowTransactionId(row);
    }

    private void OpenPurchaseSlip()
    {
        // 행 옆의 [🖨 전표](놓쳐서는 안 된다 #117)와 같은 결과 — 조회된 전부가
        // 아니라 현재 선택한 매입 건 하나만 보여 준다.
        if (CurrentTransactionId() is not { } txId ||
            _db.GetTransaction(txId) is not { } tx)
        {
            MessageBox.Show(this,
                            "인쇄할 매입 건을 먼저 선택하세요.", "매입전표");
            return;
        }
        // Shows the slip for this one transaction only.
        using var form = new PurchaseSlipForm(_db, tx);
        form.ShowDialog(this);
    }

    private void OpenLinkedReceipt()
    {
        if (CurrentTransactionId() is not { } txId)
        {
            MessageBox.Show(this,
                            "거래를 먼저 선택하세요.", "영수증 보기");
            return;
        }
        var receipts = _db.GetReceiptFilesByTransaction(txId);
        // Takes the first linked receipt whose file still exists on disk. The message tells
        // linked-but-missing files apart from no link at all.
        if (receipts.FirstOrDefault(r => File.Exists(r.FilePath)) is not { } receipt)
        {
            MessageBox.Show(this,
                            receipts.Count > 0
                                ? "연결된 영수증 파일을 찾을 수 없습니다."
                                : "연결된 영수증이 없습니다. 직접 입력한 영수증은 [영수증철]에서 추가할 수 있습니다.",
                            "영수증 보기");
            return;
        }
        // UseShellExecute makes the operating system open the file with its associated program.
        Process.Start(new ProcessStartInfo(receipt.FilePath) { UseShellExecute = true });
    }

    // 놓쳐서는 안 된다 (Q&A #232) — 우클릭 대상 거래처: 왼쪽 목록에서 거래처를
    // 고른 상태면 그 거래처, 전체 조회 중이면 그 줄 전표의 거래처.
    private Partner? ResolveTargetPartner()
    {
        // A partner chosen in the left list wins over the row's partner. Payment and draft rows
        // resolve to null when no partner is selected.
        if (_selectedPartner is not null) return _selectedPartner;
        if (CurrentTransactionId() is { } txId && _db.GetTransaction(txId) is { } tx)
            return _db.GetPartner(tx.PartnerId);
        return null;
    }

    private void CopySelectedSlip()
    {
        if (CurrentTransactionId() is not { } txId || _db.GetTransaction(txId) is not { } tx)
        {
            MessageBox.Show(this,
                            "복사할 전표 행을 선택하세요. (수금·지급·임시저장 제외)", "전표 복사");
            return;
        }
        long seqBefore = AppDb.LastSavedTransactionSeq;
        // The top-level form owns the dialog when there is one. Rows reload only when the copy
        // reports success, but the notice check runs either way.
        if (SlipCopy.Run(FindForm() ?? (IWin32Window)this, _db, tx)) LoadRows();
        ShowSavedNoticeIfOutside(seqBefore); // 복사 전표를 저장하며 남긴 거래 보기도 유지
    }

    internal ToolStripItem? CopySlipMenuItemForTest => _copySlipMenuItem;

    private void CopyCheckedSlips()
    {
        var ids = BatchTargetIds();
        // Same target rule as SendToPos: checked ids first, otherwise the current transaction row.
        if (ids.Count == 0 && CurrentTransactionId() is { } one) ids.Add(one);
        if (ids.Count == 0)
        {
            MessageBox.Show(this,
                            "복사할 전표를 체크(☑)하세요. (수금·지급·임시저장 제외)",
                            "일괄 복사 등록");
            return;
        }
        long seqBefore = AppDb.LastSavedTransactionSeq;
        using var dlg = new SlipBatchCopyDialog(_db, ids, _kind);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _checked.Clear();
            // The checks move from the source slips to the newly created ones. The same ids go
            // into _pendingChecks before the reload.
            _checked.UnionWith(dlg.NewIds); // 새로 등록된 전표에 체크를 옮긴다
            _pendingChecks.Clear();
            _pendingChecks.UnionWith(dlg.NewIds);
            LoadRows();
            ShowSavedNoticeIfOutside(seqBefore); // 일괄 등록으로 저장된 전표의 거래 보기
        }
    }

    /// <summary>그리드 우클릭 메뉴 — 놓쳐서는 안 되는 기능을 모두 넣는다(Q&A #21).</summary>
    private void SetupContextMenu()
    {
        // Sale pages label payments as collections and purchase pages as disbursements; the label
        // is reused for the edit item and the registration submenu.
        var currencyLabel = _kind == TransactionKind.Sale ? "수금" : "지급";
        var menu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        _gridMenu = menu;
        menu.Items.Add("✏ 수정", null, (_, _) => EditSelected());
        _payEditMenuItem = menu.Items.Add($"💰 {currencyLabel} 수정", null, (_, _) => { if (CurrentPayment() is { } pay) EditPayment(pay); });
        _payEditMenuItem.Available = false; // 수금/지급 행을 우클릭했을 때만 켠다
        var copyMenu = SubMenu("전표 복사");
        _copySlipMenuItem = AddItem(copyMenu, "이 건…", (_, _) => CopySelectedSlip());
        AddItem(copyMenu, "체크 건 일괄…", (_, _) => CopyCheckedSlips());
        _sameDayOkMenuItem = menu.Items.Add("중복거래 확인", null, (_, _) => ToggleSameDayOk());
        _sameDayOkMenuItem.Available = false; // 중복 후보가 있는 행을 우클릭했을 때만 켠다
        _deleteMenuItem = menu.Items.Add("🗑 거래 삭제", null, (_, _) => DeleteSelected());
        _batchDeleteMenuItem = menu.Items.Add("선택 건 일괄 삭제", null, (_, _) => DeleteBatchSelection());
        // Starts hidden like the other context-dependent items. Available removes the item from
        // the layout, whereas Enabled would only grey it out.
        _batchDeleteMenuItem.Available = false;
        menu.Items.Add("📝 임시저장 삭제", null, (_, _) => DeleteDraftSelected());
        // 놓쳐서는 안 된다 (Q&A #155) — 같은 날·같은 거래처 전표 합치기(매출 한정)
        if (_kind == TransactionKind.Sale)
            menu.Items.Add("🔗 같은 날 전표 합치기", null, (_, _) => MergeIntoSameDay());
        menu.Items.Add(new ToolStripSeparator());
        // Sale-only commands; the purchase-only block follows.
        if (_kind == TransactionKind.Sale)
        {
            var stmtMenu = SubMenu("거래명세서");
            AddItem(stmtMenu, "이 건 인쇄", (_, _) => OpenStatement());
            _batchPrintMenuItem = AddItem(stmtMenu, "선택 건 일괄 인쇄",
                (_, _) => PrintStatementBatch(BatchTargetIds(), false));
            _batchPreviewMenuItem = AddItem(stmtMenu, "선택 건 미리보기",
                (_, _) => PrintStatementBatch(BatchTargetIds(), true));
            _dayPrintMenuItem = AddItem(stmtMenu, "이 날짜 전체 인쇄",
                (_, _) => PrintStatementBatch(SameDayTargetIds(out _), false));
            _sendDocMenuItem = AddItem(stmtMenu, "거래처로 보내기",
                (_, _) => SendTradeDoc());
            // Whether sending is available is checked once, when the menu is built.
            _sendDocMenuItem.Available = TradeLink.SendAvailable(_db);
            AddItem(stmtMenu, "무료 수신함으로 보내기",
                (_, _) =>
                {
                    // Does nothing when the target row is not a transaction.
                    if (CurrentTransactionId() is { } tid)
                        using (var rcv = new ReceiptNetworkForm(_db, sender: true, transactionId: tid))
                            rcv.ShowDialog(FindForm());
                })
                .Available = ReceiptNetwork.Released; // 가동 전은 숨긴다
            menu.Items.Add("주문장 전송", null, (_, _) => SendToDeliveryOrder());
            _doorSignMenuItem = menu.Items.Add("받는 분 서명 보기", null, (_, _) => OpenDoorSign());
            _doorSignMenuItem.Available = false; // 받은 서명(QR) 건을 우클릭했을 때만 켠다
            menu.Items.Add("받는 분 서명 모아보기", null,
                (_, _) => OpenDoorSignList());
            // 놓쳐서는 안 된다 (Q&A #150-N) — 전자세금계산서 발행(전표 → 국세청)
            menu.Items.Add("🧾 세금계산서·계산서 발행", null,
                (_, _) => IssueTaxInvoice());
            menu.Items.Add("세금계산서 발행 이력 해제", null,
                (_, _) => ResetInvoiceHistory());
        }
        if (_kind == TransactionKind.Purchase)
        {
            menu.Items.Add("🧾 영수증 보기", null, (_, _) => OpenLinkedReceipt());
            _posMenuItem = menu.Items.Add("📟 핸드터미널 전송", null, (_, _) => SendToPos());
            // The POS setting is likewise read once here, at menu creation.
            _posMenuItem.Available = PosSettings.IsEnabled(_db);
        }
        var labelMenu = SubMenu("라벨 출력");
        AddItem(labelMenu, _kind == TransactionKind.Sale ? "매출 수량만큼" : "매입 수량만큼",
            (_, _) => PrintPurchaseLabels(true));
        AddItem(labelMenu, "품목마다 한장", (_, _) => PrintPurchaseLabels(false));
        var checkMenu = SubMenu("현재창 전체");
        AddItem(checkMenu, "체크", (_, _) => CheckAllVisible(true));
        AddItem(checkMenu, "해제", (_, _) => CheckAllVisible(false));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add($"📨 {PartnerStatementRenderer.DocName(_kind)}", null,
            (_, _) => OpenPartnerStatement());
        var payMenu = SubMenu($"{currencyLabel} 등록");
        AddItem(payMenu, "이 거래처", (_, _) => RegisterPayment());
        AddItem(payMenu, "체크 건 일괄…", (_, _) => RegisterPaymentBatch());
        menu.Items.Add("🔍 이 거래처만 보기", null, (_, _) => FilterToRowPartner());
        menu.Items.Add("📋 셀 복사", null, (_, _) => CopyCurrentCell());
        // The Opening handler runs before each display and the Closed handler receives the close
        // reason.
        _grid.ContextMenuStrip = menu;
        menu.Opening += (_, _) => OnGridMenuOpening();
        menu.Closed += (_, e) => OnGridMenuClosed(e.CloseReason);
        // 우클릭해도 복합 선택(Q&A #254)은 유지한다. 아직 안 고른 셀을
        // 우클릭하면 대상 행으로 커서만 옮긴다.
        _grid.CellMouseDown += (_, e) =>
            OnGridCellMouseDown(e.Button, e.RowIndex, e.ColumnIndex);

        // Local helpers that capture menu. Submenus are added at the point where SubMenu is
        // called, so call order sets menu order.
        ToolStripMenuItem SubMenu(string text)
        {
            var item = new ToolStripMenuItem(text);
            menu.Items.Add(item);
            return item;
        }

        ToolStripItem AddItem(ToolStripMenuItem parent, string text, EventHandler onClick)
            => parent.DropDownItems.Add(text, null, onClick);
    }

    /// <summary>
    /// Runs on mouse-down, before the context menu opens. Only right clicks are handled.
    /// </summary>
    private void OnGridCellMouseDown(MouseButtons button, int rowIndex, int columnIndex)
    {
        // 놓쳐서는 안 된다 (Q&A #254): 우클릭도 좌클릭처럼 고른다. 이미 복합 선택에 포함된 행을 우클릭하면
        // 선택을 지키고, 그밖의 셀을 우클릭하면 그 셀로 커서를 옮긴다.
        if (button != MouseButtons.Right) return;
        // Header and corner clicks have a negative index and clear the remembered cell.
        if (rowIndex < 0 || columnIndex < 0) { _pendingMenuCell = null; return; }
        _pendingMenuCell = (rowIndex, columnIndex); // 메뉴가 뜨기 전 이벤트 — 우클릭한 셀을 기억해 둔다
        // Right-clicking a row that is already part of a multi-row selection keeps the selection
        // and the current cell unchanged.
        if (_grid.SelectedRows.Count > 1 && _grid.Rows[rowIndex].Selected) return; // 복합 선택 유지
        // Any other right click moves the current cell there, which resets the selection the way a
        // left click does.
        _grid.CurrentCell = _grid.Rows[rowIndex].Cells[columnIndex];
    }

    private void OpenDoorSign()
    {
        // Shows a message when the row is not a transaction or has no stored signature.
        if (CurrentDoorSign() is not { } pair)
        {
            MessageBox.Show(this, "이 전표에는 받은 서명이 없습니다.", "받는 분 서명");
            return;
        }
        // The total shown is the sum of the line amounts. OpenStatement is passed so the form can
        // open the statement itself.
        using var frm = new DoorSignForm(pair.Sign, pair.Tx.PartnerName, pair.Tx.Date,
                                         pair.Tx.Lines.Sum(l => l.Amount), OpenStatement);
        frm.ShowDialog(FindForm());
    }

    // 테스트용 — 그 거래 행의 서명 칸 글자
    internal string SignTextForTest(long transactionId) =>
        _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => { var v = RowTransactionId(r); return v.HasValue && v.Value == transactionId; })
            .Select(r => Convert.ToString(r.Cells["Sign"].Value) ?? "")
            .FirstOrDefault() ?? "";

    private (TransactionDraft Tx, DoorSign Sign)? CurrentDoorSign()
    {
        if (CurrentTransactionId() is not { } txId ||
            _db.GetTransaction(txId) is not { } tx)
            return null;
        var rid = DoorQrLink.RidOfTx(_db, tx);
        // An empty rid means the transaction has no QR link, so the signature store is not
        // queried.
        if (rid.Length == 0 || _db.GetDoorSign(rid) is not { } sign) return null;
        return (tx, sign);
    }

    internal ToolStripItem? SendDocMenuItemForTest => _sendDocMenuItem;

    private void OpenDoorSignList()
    {
        // Lists signatures from the database regardless of the selected row.
        using var frm = new DoorSignListForm(_db);
        frm.ShowDialog(FindForm());
    }
}
