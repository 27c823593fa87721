using System.Drawing.Drawing2D;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>저장한 매입을 포스로 보낼지 묻는다 — 매출 화면에서 쓰던 전송을 매입으로도 쓴다.</summary>
    private void OfferPosSend(long txId)
    {
        // This runs before every early return, so it still happens in tests, when POS sending is
        // off or unconfigured, and when txId is 0 or less. It also clears the group matched with 📟 PDA와
        // 맞춰 보기, so that group is taken first: sending then fixes its PDA rows.
        PdaGroup? pda = _pdaMatchedGroup;
        LinkPosPdaBatches(txId);
        if (SuppressMessagesForTest || txId <= 0 || !PosSettings.IsEnabled(_db) || !PosSettings.IsConfigured(_db)) return;
        TransactionDraft? tx = _db.GetTransaction(txId);
        if (tx is null) return;
        PosSendPlan plan = PosSend.BuildPlan(tx, _db.GetPosItemMap(), _db.GetPosPartnerMap(),
            PosSendDialog.ItemsByBarcode(_db), _db.GetPosGroupMap(), _db.GetProducts().ToDictionary(p => p.Id), PosSendKind.Purchase);
        // With no sendable rows the question is not asked, even when blockers exist.
        if (plan.Rows.Count == 0) return;

        // At most four blockers are listed, and "…" marks any more.
        string ask = "방금 저장한 매입을 포스(핸드터미널 수신함)로 보낼까요?\n\n"
                     + $"보낼 수 있는 품목: {plan.Rows.Count}건"
                     + (plan.Blockers.Count > 0
                         ? "\n\n전송 화면에서 해결할 것:\n - " + string.Join("\n - ", plan.Blockers.Take(4)) + (plan.Blockers.Count > 4 ? "\n - …" : "")
                         : "");
        if (MessageBox.Show(this, ask, "핸드터미널 전송", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // After a PDA match the POS's rows of that group are made to match this purchase (PosPdaFix, with
        // its undo log) instead of new rows beside them. With blockers the dialog shows them and sends nothing.
        if (pda is not null && plan.Blockers.Count == 0)
        {
            PdaFixResult fix = PosPdaFix.Apply(_db, txId, pda, PosPdaFix.Build(plan.Rows, pda, false), false);
            MessageBox.Show(this, fix.Message, "핸드터미널 전송", MessageBoxButtons.OK, fix.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return;
        }
        using var dlg = new PosSendDialog(_db, new List<TransactionDraft> { tx });
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// 영수증 사진을 영수증 보관함에 넣는다.
    /// 원본은 건드리지 않고(복사), 실패해도 장부 저장을 막지 않는다(실패는 서류 실패 목록에 남긴다).
    /// </summary>
    private void ArchiveReceipt(string imagePath, long txId, string partnerName, decimal amount)
    {
        // A blank path is skipped without recording any failure.
        if (string.IsNullOrWhiteSpace(imagePath)) return;
        try
        {
            ArchiveReceiptCore(imagePath, txId, partnerName, amount);
            // 서류 허브 원본 탭용 — 원본 PDF를 별도 등록(이미지 보관 경로는 건드리지 않음)
            if (PcScanDocument.OriginalOf(imagePath) is var o && o.HasValue)
                _db.SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "auto_purchase_pdf",
                    partnerName, 0m, o.Value.pdf, Path.GetFileName(o.Value.pdf), txId,
                    $"원본 PDF {o.Value.page}쪽"));
        }
        catch (Exception ex)
        {
            // Recording the failure can itself throw. That exception is swallowed so that
            // archiving never interrupts the ledger save.
            try { _db.RecordReceiptArchiveFailure(txId, imagePath, ex.Message); } catch (Exception) { /* 장부 저장을 지키는 길 */ }
        }
    }

    private void ArchiveReceiptCore(string imagePath, long txId, string partnerName, decimal amount)
    {
        // The file counts as archived only when it sits directly in ReceiptDir, compared by full
        // path and ignoring case. Files in subfolders are copied again.
        bool inArchive = File.Exists(imagePath)
                         && string.Equals(Path.GetFullPath(Path.GetDirectoryName(imagePath) ?? ""),
                                          Path.GetFullPath(AppPaths.ReceiptDir), StringComparison.OrdinalIgnoreCase);
        if (inArchive)
        {
            // An archived image with no record of its own can still be matched through a PDF of
            // the same name. That record is then linked instead of a second one being saved.
            ReceiptFile? existing = _db.FindReceiptFileByPath(imagePath)
                                    ?? FindCompanionPdfReceipt(imagePath);
            if (existing is not null)
            {
                _db.LinkReceiptToTransaction(existing.Id, txId, partnerName, amount); // 중복 보관하지 않는다
                return;
            }
        }
        // This throw is caught in ArchiveReceipt and recorded as an archive failure.
        if (!File.Exists(imagePath)) throw new FileNotFoundException("원본 사진 파일이 없습니다.", imagePath);
        // A file already in the archive but without a record is registered at its own path,
        // without copying.
        string archived = inArchive ? imagePath : ReceiptArchiveService.Archive(imagePath); // 보관함 밖의 파일만 복사한다
        _db.SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "auto_purchase", partnerName, amount,
                                            archived, Path.GetFileName(imagePath), txId, ""));
    }

    /// <summary>스캔 사진이 명함이었을 때 — 명함철로 옮기고 스캔 목록에서 뺀다(사진도 명함 사진으로 쓴다).</summary>
    private void MoveCurrentToCard()
    {
        // Text orders have no photo, so they get the same "select a scan" message as having no
        // selection.
        string? path = _current is not null && !IsTextOrder(_current) ? ResolveScanPath(_current) : null;
        if (_current is null || path is null)
        {
            MessageBox.Show(this, "명함 사진이 있는 스캔 건을 왼쪽 목록에서 먼저 선택하세요.", "명함철로");
            return;
        }
        var scan = _current;
        using var form = new BusinessCardEditForm(null, _db);
        form.CreateControl();                 // 핸들을 만들어 두고
        form.StoreImage(path);                // 이 사진을 명함 사진으로 넣는다
        // The test hook replaces the modal dialog and decides acceptance itself.
        bool accepted = CardFormForTest is not null ? CardFormForTest(form) : form.ShowDialog(this) == DialogResult.OK;
        // Cancelling saves nothing and leaves the scan in the list.
        if (!accepted) return;
        // The card is saved before the scan is trashed, so if saving throws, the scan stays in the
        // list.
        _db.SaveBusinessCard(form.Value);
        _db.TrashAutoScanItems(new[] { scan });
        ClearCurrentScan();
        RefreshTree();
        if (CardFormForTest is null)
            MessageBox.Show(this, "명함철에 넣었습니다. 이 사진은 매입 목록에서 뺐습니다(휴지통에서 30일 안 복원할 수 있음).", "명함철로");
    }

    internal void MoveCurrentToCardForTest() => MoveCurrentToCard();

    private void ClearCurrentScan()
    {
        _pairBanner.Visible = false;
        _checkBanner.Visible = false;
        _offlineBanner.Visible = false;
        _scanIsOffline = false;
        _current = null;
        _currentResult = null;
        _merged.Clear();
        ResetMeatMode();
        // The totals are zeroed here so that UpdateTotal below shows an empty scan.
        _scanSupply = _scanVat = _scanDeposit = _scanGrand = 0;
        _items.Rows.Clear();
        _humanCells.Clear();
        _viewer.SetImage(null);
        // 어디서 건을 골라야 하는지와 무엇이 여기에 뜨는지를 함께 말해 준다.
        _viewer.Text = "왼쪽 목록에서 스캔 건을 선택하면 사진이 여기에 보입니다";
        _viewer.Caption = "";
        UpdateTotal();
    }

    /// <summary>왼쪽 목록에서 체크한(≠ 펼쳐 본) 건 — 매입처 묶음 칸을 체크하면 안의 건이 모두 들어온다.</summary>
    private List<AutoScanItem> CheckedScanItems()
    {
        // Only child nodes tagged with an AutoScanItem count. A checked group node adds nothing on
        // its own, which is why group checking must also check its children.
        var items = new List<AutoScanItem>();
        foreach (TreeNode node in _tree.Nodes)
            foreach (TreeNode child in node.Nodes)
                if (child.Checked && child.Tag is AutoScanItem it) items.Add(it);
        return items;
    }

    private void UpdateTrashButton()
    {
        // Saved scans are never counted, so the button stays disabled when only saved scans are
        // checked.
        int n = CheckedScanItems().Count(x => x.Status != "저장완료");
        _trashButton.Text = n > 0 ? $"🗑 체크한 {n}건 휴지통으로" : "🗑 체크한 건 휴지통으로";
        _trashButton.Enabled = n > 0;
    }

    private void TrashChecked()
    {
        var checkedItems = CheckedScanItems();
        var items = checkedItems.Where(x => x.Status != "저장완료").ToList();
        int keptDone = checkedItems.Count - items.Count;
        if (items.Count == 0)
        {
            if (!SuppressMessagesForTest) MessageBox.Show(this,
                keptDone > 0 ? "체크한 건이 모두 저장완료(이미 장부에 들어간 이력)라 옮기지 않았습니다."
                             : "왼쪽 스캔 목록의 체크 칸으로 휴지통에 보낼 건을 선택하세요.\n"
                               + "매입처 묶음 칸을 체크하면 그 안의 건이 모두 골라집니다.",
                "휴지통으로");
            return;
        }
        string webNote = keptDone > 0 ? $"\n(저장완료 {keptDone}건은 장부 이력이라 그대로 둡니다.)" : "";
        if (!SuppressMessagesForTest
            && MessageBox.Show(this,
                   $"체크한 스캔 {items.Count}건을 휴지통으로 보낼까요?{webNote}\n\n" +
                   "· 매출·매입 원장(이미 저장한 전표)에는 영향이 없습니다.\n" +
                   "· 30일 안에 [휴지통]에서 복원할 수 있습니다.",
                   "휴지통으로", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _db.TrashAutoScanItems(items);

        // The viewer is cleared only when the scan being shown was among those trashed.
        if (_current is not null && items.Any(x => x.Id == _current.Id)) ClearCurrentScan();
        // The remembered checks are dropped before RefreshTree rebuilds the list.
        _checkedScanIds.Clear();
        RefreshTree();
    }

    /// <summary>통합 검수용 — 매입처 묶음 칸 체크(안의 건이 모두 들어온다). 들어온 건 수를 돌려준다.</summary>
    internal int CheckGroupForTest(int index)
    {
        TreeNode node = _tree.Nodes[index];
        node.Checked = true;
        // The children are checked explicitly because CheckedScanItems reads only child nodes.
        foreach (TreeNode child in node.Nodes) child.Checked = true;
        return node.Nodes.Count;
    }

    internal int CheckedCountForTest => CheckedScanItems().Count;
    internal string TrashButtonTextForTest => _trashButton.Text;
    internal void TrashCheckedForTest() => TrashChecked();
    internal void RefreshTreeForTest() => RefreshTree();
    internal int SalePriceChangedForTest { get; private set; }
    internal long LastSavedTxIdForTest => _lastSavedTxId;
    /// <summary>
    /// A row removed from the grid no longer belongs to _items and is skipped. Rows tagged true and
    /// rows with a blank name are skipped as well.
    /// </summary>
    private List<DataGridViewRow> MarginTargetRows() =>
        _menuRows.Where(r => ReferenceEquals(r.DataGridView, _items) && r.Tag is not true
                             && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value))).ToList();

    private static decimal SaleRowCost(DataGridViewRow row) =>
        PurchaseMath.EffectiveUnitCost(UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
                                       UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
                                       UiHelpers.DecimalFrom(row.Cells["CommissionAmount"].Value),
                                       UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value));

    /// <summary>컨텍스트 메뉴에서 부른다 — 메뉴를 열 때 잡아 둔 품목 줄에 판매단가를 일괄로 건다.</summary>
    private void AskBulkMargin()
    {
        var targets = MarginTargetRows();
        if (targets.Count == 0) return;
        (bool percent, decimal value, int roundTo)? ask = PurchaseSalePrice.AskMargin(this, _db, targets.Count);
        if (ask is null) return;
        int done = PurchaseSalePrice.ApplyMargin(_items, targets, ask.Value.percent, ask.Value.value, ask.Value.roundTo, SaleRowCost);
        // Rows without a purchase cost are skipped by ApplyMargin, and the difference from the
        // target count is reported.
        if (done < targets.Count && !SuppressMessagesForTest)
            MessageBox.Show(this, $"{targets.Count - done}행은 매입단가가 없어 넣지 못했습니다.", "판매단가 일괄 적용");
    }

    /// <summary>화면 검수용 — 줄 번호로 고른 줄에 판매단가를 일괄 적용한다.</summary>
    internal int ApplyMarginForTest(IEnumerable<int> rowIndexes, bool percent, decimal value, int roundTo)
    {
        // This overwrites the rows captured when the context menu opened.
        _menuRows = rowIndexes.Select(i => _items.Rows[i]).ToList();
        return PurchaseSalePrice.ApplyMargin(_items, MarginTargetRows(), percent, value, roundTo, SaleRowCost);
    }

    /// <summary>검수용 — 마지막 판매단가 질문을 남긴다.</summary>
    internal string? LastHhtSalePriceQuestionForTest { get; private set; }

    /// <summary>화면 검수용 — 줄의 칸에 값을 넣는다(사람이 고른 것으로 친다: "user").</summary>
    internal void SetItemCellForTest(int rowIndex, string column, object value)
    {
        _items.Rows[rowIndex].Cells[column].Value = value;
        // Setting a name marks the match as chosen by a person, as a manual pick would.
        if (column == "Name") _items.Rows[rowIndex].Cells["MatchBy"].Value = "user";
    }

    private static bool IsHhtReturnMemo(AutoScanItem item) =>
        (item.Memo ?? "").EndsWith("· 반품", StringComparison.Ordinal);

    /// <summary>
    /// The order of these arms matters. A return memo turns both "스캔완료" and "대기" red before the
    /// plain "대기" arm is reached, and any status not listed falls through to grey.
    /// </summary>
    internal static Color HhtTreeColorFor(AutoScanItem item) => item.Status switch
    {
        "스캔완료" when !IsHhtReturnMemo(item) => HhtPendingPurchaseColor,
        "스캔완료" or "대기" when IsHhtReturnMemo(item) => UiTheme.Danger,
        "대기" => UiTheme.TextStrong,
        "실패" => UiTheme.Danger,
        _ => TreeDoneGrey,
    };

    /// <summary>핸드터미널(PDA) 매입 건의 트리 묶음 — 아직 끝나지 않은 건만, 최신순.</summary>
    private List<AutoScanItem> AddHhtTreeGroup(List<AutoScanItem> items, Func<AutoScanItem, string> dupMark)
    {
        var hht = items.Where(x => HhtBatches.IsHhtScan(x) && IsUnfinished(x.Status)).OrderByDescending(x => x.Id).ToList();
        if (hht.Count == 0) return hht;

        var node = new TreeNode($"📟 PDA ({hht.Count})")
        {
            NodeFont = TreeGroupFont,
            ForeColor = HhtPendingPurchaseColor,
        };
        foreach (AutoScanItem item in hht)
        {
            string m = item.Memo ?? "";
            // "PDA " takes 4 characters and the time takes 11, so 15 is the shortest memo the
            // Substring can read. Shorter memos, or memos without the prefix, fall back to
            // ScanDate.
            string when = (m.Length >= 15 && m.StartsWith("PDA ", StringComparison.Ordinal))
                ? m.Substring(4, 11)                       // "04-29 14:03"
                : item.ScanDate.ToString("MM-dd HH:mm");
            string supplier = string.IsNullOrWhiteSpace(item.PartnerName) ? "매입처 미정" : item.PartnerName;
            int lines = ItemCountOf(item);
            node.Nodes.Add(new TreeNode(
                $"{(IsHhtReturnMemo(item) ? "↩ 반품" : "📟")} {when} · {supplier} · {lines}품목 · {UiHelpers.Money(item.TotalAmount)}원 · {StatusLabel(item.Status)}{dupMark(item)}")
            {
                Tag = item,
                ForeColor = HhtTreeColorFor(item),
                NodeFont = item.Status == "스캔완료" ? TreePendingFont : null,
            });
        }
        _tree.Nodes.Add(node);
        node.Expand();
        return hht;
    }

    /// <summary>PDA가 보낸 매입처(묶음의 매입처 번호)를 고른다 — 찾지 못했으면 false.</summary>
    private bool ResolveHhtSupplier(AutoScanItem item)
    {
        // The supplier is accepted only when it is active and of the supplier kind. Otherwise this
        // returns false and the supplier is not changed.
        HhtBatchRow? b = _db.GetHhtBatch(HhtBatches.BatchIdOf(item));
        if (b is not null && b.SupplierId > 0)
        {
            Partner? p = _db.GetPartner(b.SupplierId);
            if (p is not null && p.IsActive && p.Kind == PartnerKind.Supplier)
            {
                SelectSupplier(p);
                _partnerHint.Text = "✔ " + p.Name + " 선택됨 · PDA에서 선택한 매입처";
                return true;
            }
        }
        return false;
    }

    /// <summary>저장 전 — 핸드터미널 건을 장부로 넘기기 전에 막아야 할 것. false면 저장을 멈춘다.</summary>
    private bool HhtCheckBeforeSave()
    {
        bool involvesHht = HhtBatches.IsHhtScan(_current)
                           || _merged.Any(HhtBatches.IsHhtScan);
        if (!involvesHht) return true;

        // 미등록 바코드 줄 — 품목을 고르거나 이름을 넣게 한다.
        var unknown = _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && r.Tag is not true
                        && Str(r, "Name").StartsWith("미등록 바코드 ", StringComparison.Ordinal)
                        && UiHelpers.DecimalFrom(r.Cells["Qty"].Value) > 0)
            .ToList();
        if (unknown.Count > 0)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this,
                    $"미등록 바코드 줄 {unknown.Count}개가 남아 있습니다.\n\n" +
                    "품목명 칸에서 품목을 고르거나 새 품목 이름을 넣어 주세요.\n" +
                    "필요 없는 줄이면 [취소]하세요.",
                    "PDA 매입");
            return false;
        }

        // 반품 묶음은 다른 묶음·다른 건과 합쳐 저장하지 않는다.
        var pendingModes = (_merged.Concat(_current is not null ? new[] { _current } : Array.Empty<AutoScanItem>()))
            .Where(HhtBatches.IsHhtScan)
            .Select(s => _db.GetHhtBatch(HhtBatches.BatchIdOf(s))?.Mode ?? "P").Distinct().ToList();
        bool mixedWithOthers = _merged.Concat(_current is not null ? new[] { _current } : Array.Empty<AutoScanItem>()).Any(s => !HhtBatches.IsHhtScan(s));
        // Several return batches saved together still pass here, because Distinct leaves only "R".
        // A return is refused only when it is combined with a purchase batch or with a non-PDA
        // scan.
        if (pendingModes.Contains("R") && (pendingModes.Count > 1 || mixedWithOthers))
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this,
                    "PDA 반품 묶음에 매입 건을 합쳐 저장할 수 없습니다.\n반품은 따로 저장해 주세요.",
                    "PDA 반품");
            return false;
        }
        return true;
    }

    /// <summary>반품 묶음의 장부 저장은 수량을 마이너스로 친다(입력 칸은 사람 확인용으로 플러스) — 줄 합계도 음수가 된다.</summary>
    private int HhtQtySign() =>
        HhtBatches.IsHhtScan(_current) && _db.GetHhtBatch(HhtBatches.BatchIdOf(_current!))?.Mode == "R"
            ? -1 : 1;
}
