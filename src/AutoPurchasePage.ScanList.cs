/*
 * Keeps the purchase-entry page's scan tree, its phone-edit check and its item and supplier
 * matching in step. A folder refresh rebuilds the tree and then restores the selection and the top
 * line by scan id or group title, then runs the phone-edit check. That check reopens the newer
 * phone copy when nothing has been touched, and otherwise raises a banner. Activation reloads
 * suppliers, products and caches and rebuilds the product candidates. Grid rows get a product
 * either by an explicit pick or by a name edit, which is run through the matcher and becomes a new
 * product when no confident match exists. Supplier search filters the cached active suppliers and
 * reloads the cache once on a miss.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>AI 자동 매입 — 명세서 사진 여러 장을 AI가 읽어 품목 검증 후 매입 등록.
/// (전자최종 AutoPurchasePage 포팅: 8슬라이스)
/// 진행: 스캔 + AI 추출 + 좌 트리  →  영수증 검수(거래처·품목·수량·단가·합계·유형)  →
///       거래처/품목 자동 매핑  →  매입 등록.
/// 거래처는 당사가 거래하는 곳만(=기존 매입처) — 그 밖에는 등록하지 않는다.</summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>[최신 갱신]/5분 자동 갱신이 폴더를 다시 읽었을 때 — 지금 보고 있는
    /// 영수증을 옮기지 않고 왼쪽 줄만 새로 그린다.
    /// AutoScan.ProcessOne()은 신규뿐 아니라 기존 행도 갱신하므로(배치 등록 시 POSTED로
    /// 바꾸는 등) 새 항목 개수만 비교해서는 안 되며 항상 다시 그린다.
    /// (전자최종 AutoPurchasePage.RefreshScanList 포팅)</summary>
    public void RefreshScanList()
    {
        // Records the selected scan id before the rebuild; a group node or no selection gives 0,
        // so only scan lines are reselected.
        long selectedId = (_tree.SelectedNode?.Tag as AutoScanItem)?.Id ?? 0;
        TreeNode topNode = _tree.TopNode;
        // The top line is keyed as "id:" plus the scan id, or "group:" plus the group title
        // without its count suffix, so a group whose count grows still matches its old key.
        string topKey = topNode?.Tag is AutoScanItem ti
            ? "id:" + ti.Id
            : "group:" + GroupTitleKey(topNode?.Text);
        // The rebuild replaces every TreeNode, so references taken above are stale from here on.
        RefreshTree();
        // 선택된 항목(또는 보고 있던 배치)을 다시 찾는다 — 새 TreeNode 인스턴스라 참조가 다르다.
        List<TreeNode> all = _tree.Nodes.Cast<TreeNode>().SelectMany(p => p.Nodes.Cast<TreeNode>().Prepend(p)).ToList();
        if (selectedId > 0)
        {
            // If the selected scan vanished in the rebuild, nothing is reselected and the tree
            // keeps whatever selection the rebuild left.
            TreeNode match = all.FirstOrDefault(n => n.Tag is AutoScanItem a && a.Id == selectedId);
            if (match != null)
            {
                // The flag is up only while the selection is restored; finally lowers it even if a
                // selection handler throws.
                _keepingTreeView = true;
                try { _tree.SelectedNode = match; }
                finally { _keepingTreeView = false; }
            }
        }
        // Builds each node's key with the same formula as topKey, so a scan line matches by id and
        // a group matches by its stripped title.
        TreeNode topMatch = all.FirstOrDefault(n => (n.Tag is AutoScanItem a ? "id:" + a.Id : "group:" + GroupTitleKey(n.Text)) == topKey);
        if (topNode != null && topMatch != null) _tree.TopNode = topMatch;   // 보고 있던 줄이 위쪽에서 밀리지 않게
        // Runs after the reselect so the check sees the receipt that is open after the refresh.
        CheckPhoneFix();   // RefreshLinkedState는 보여 주는 항목이 여러 개라 여기서 따로 본다
    }

    /// <summary>폰에서 이 영수증을 고쳤는지 확인한다 (PhoneFix.cs). 폰에서 고친 게 더 새로우면
    /// 손대던 게 없을 때는 바로 다시 열고, 수정 중이거나 입력을 하던 중이면 상단에 배너를 띄운다.</summary>
    private void CheckPhoneFix()
    {
        // A null result means no phone edit is newer than the open receipt, so nothing more is
        // done.
        AutoScanItem fix = PhoneFix.NewerThan(_db, _current);
        if (fix == null) return;
        // Reopens only when nothing has been touched: no edit count, no human-marked cells, no
        // merged lines and no unsaved entry. Any of these sends the notice to the banner instead,
        // so local work is never replaced without a click.
        if (_editCount == 0 && _humanCells.Count == 0 && _merged.Count == 0 && !UnsavedEntry.HasChanges(this))
        {
            OpenPhoneFix();   // 손대던 게 없으면 조용히 다시 연다
            return;
        }
        // The flag stops each later refresh from prepending the same notice again while it stays
        // set.
        if (!_phoneFixWaiting)
        {
            _phoneFixWaiting = true;
            // The notice goes in front of any text already in the banner; Trim drops the trailing
            // newline when the banner was empty.
            _checkBanner.Text = ($"폰에서 이 영수증을 고쳤습니다({fix.PartnerName} {ItemCountOf(fix)}품목 {UiHelpers.Money(fix.TotalAmount)}원). 여기를 누르면 폰에서 고친 값으로 다시 엽니다.\n" + _checkBanner.Text).Trim();
            // Height is 8 plus 18 per text line; a notice above one existing line has two lines,
            // giving 8 + 36 = 44.
            _checkBanner.Height = 8 + 18 * (_checkBanner.Text.Count(c => c == '\n') + 1);
            _checkBanner.Cursor = Cursors.Hand;
            _checkBanner.Visible = true;
        }
    }

    /// <summary>폰에서 고친 값으로 다시 연다(배너 클릭).</summary>
    internal void OpenPhoneFix()
    {
        AutoScanItem fix = PhoneFix.NewerThan(_db, _current);
        // Wraps the scan in a throwaway TreeNode so it loads along the same path as a tree click.
        // If no newer phone copy exists by the time of the click, nothing happens.
        if (fix != null) OnTreeSelect(new TreeNode { Tag = fix });
    }

    /// <summary>저장·인식 직전에, 폰에서 고친 게 더 새로우면 확인한다 — 모르는 사이에 폰에서 고친 값을 덮어쓰지 않도록.
    /// 보고 있는 항목이나 같은 장으로 묶인 줄 중 하나라도 폰에서 고쳐졌으면 묻는다.
    /// true=진행, false=중단.</summary>
    private bool ConfirmOverPhoneFix()
    {
        // Checks the open receipt and every merged line. It returns true at once when none of them
        // has a newer phone edit.
        if (PhoneFix.NewerThan(_db, _current) == null
            && !_merged.Any(m => PhoneFix.NewerThan(_db, m) != null)) return true;
        // A test answer wins first, and suppressed messages count as Yes. Otherwise the dialog's
        // default button is No, so pressing Enter does not save over the phone edit.
        return PhoneFixAnswerForTest ?? (SuppressMessagesForTest || MessageBox.Show(this,
            "폰에서 이 영수증을 고쳤습니다.\n이 화면에 있는 값으로 저장할까요?", "매입 저장",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
    }

    // ================================================================ 신규/이미 등록 상태 (AutoScanState.cs)

    /// <summary>테스트 전용: 이 항목을 화면에서 연 것과 같다.</summary>
    internal void OpenScanForTest(AutoScanItem item) => OnTreeSelect(new TreeNode { Tag = item });

    /// <summary>테스트 전용: 첫 줄의 수량을 바꾼 것과 같다.</summary>
    internal void EditFirstQtyForTest(decimal qty) => _items.Rows[0].Cells["Qty"].Value = qty;

    /// <summary>그룹 묶음 라벨의 "(N)·N장" 접미사를 떼어 안정 키로 — 항목 수가 바뀌어도 같은 그룹.</summary>
    private static string GroupTitleKey(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s*\(\d+\).*$", "");

    /// <summary>페이지가 보이게 될 때 — 품목 참조 갱신(= 전자최종 AutoPurchasePage.OnActivated 포팅).
    /// 폴링 중 주입하던 데이터를 이제는 보이게 될 때 한 번만 새로고침한다.</summary>
    public void OnActivated()
    {
        // 매입은 매출·재고조사보다 자주 등록한다 — 오늘 들어온 물건을 품목 후보와
        // 입고처 필터에 바로 잡도록.
        _dateMemo.Reset();
        // Reset to null so the commission-vendor state is worked out again from fresh data.
        _hasCommissionVendors = null;
        // The cache is reloaded before BuildItemCands, which looks up the typed supplier name in
        // this cache.
        _supplierCache = _db.GetPartners(PartnerKind.Supplier);
        BuildItemCands();
        // Clear followed by AddRange refills the same list instance rather than replacing it.
        _commissionVendors.Clear();
        _commissionVendors.AddRange(_db.GetCommissionVendors(false));
        _recent?.InvalidateStock();   // 그동안 판 것의 출하처리쪽 재고가 줄어 있다
        _recent?.RefreshPrices();     // 매출 화면에서 저장한 단가가 참조에 반영되도록
        _similarTxCache.Clear();      // 다른 화면에서 간 변경이 섞이지 않도록
        // Runs last, so a handed-over scan opens against the caches rebuilt above.
        ConsumeAiInboxHandoff();
    }

    /// <summary>Ai/01_ai_inbox.cs의 "매입으로 옮기기"가 파일을 넘겨 두고 이 화면을 띄웠으면
    /// 그 줄을 바로 연다.</summary>
    private void ConsumeAiInboxHandoff()
    {
        AutoScanItem pending = AiInboxHandoff.PendingPurchase;
        if (pending == null) return;
        // Cleared before the search, so the handoff is used only once even if its scan is not in
        // the tree.
        AiInboxHandoff.PendingPurchase = null;
        // Rebuilds the tree so a file handed over just now has a node.
        RefreshTree();
        // Searches only the scan lines under each group; a group node is never a match.
        foreach (TreeNode parent in _tree.Nodes)
            foreach (TreeNode node in parent.Nodes)
                if (node.Tag is AutoScanItem a && a.Id == pending.Id)
                {
                    _tree.SelectedNode = node;
                    // Expands and scrolls as needed so the opened line is on screen.
                    node.EnsureVisible();
                    return;
                }
    }

    /// <summary>품목의 규격을 줄에 넣는다. 줄에 규격이 비어 있으면 그대로 채우고, 이미 다른 규격이
    /// 적혀 있으면(치수처럼 보이지 않고 등급 칸이 비어 있을 때) 그 값을 등급 칸으로 옮긴 뒤 품목 규격을 넣는다.</summary>
    internal static void ApplyProductSpec(DataGridViewRow row, string productSpec)
    {
        // Nulls become empty strings and both values are trimmed before they are compared.
        string current = (Convert.ToString(row.Cells["Spec"].Value) ?? "").Trim();
        string spec = (productSpec ?? "").Trim();
        // An empty row spec simply takes the product spec, even when that spec is empty.
        if (current.Length == 0)
        {
            row.Cells["Spec"].Value = spec;
            return;
        }
        // Leaves the row as it is when the product has no spec, the specs are equal ignoring case,
        // the current spec looks like a measurement, the grid has no Grade column, or Grade is
        // already filled.
        if (spec.Length == 0 || current.Equals(spec, StringComparison.OrdinalIgnoreCase) || LooksLikeMeasure(current)
            || row.DataGridView?.Columns["Grade"] == null
            || (Convert.ToString(row.Cells["Grade"].Value) ?? "").Trim().Length > 0)
            return;
        // For example, row Spec "A", product spec "B", an empty Grade and "A" not measure-like end
        // as Grade "A" and Spec "B".
        row.Cells["Grade"].Value = current;
        row.Cells["Spec"].Value = spec;
    }

    /// <summary>이름이 같은 품목이 여럿일 때 찍힌 품번으로 정한다(SalesPage.MatchProduct 포팅으로 축약).
    /// 이름 단독은 편집값 추적으로 지목한 ID를 우선한다 — 다른 품목까지 묶으면 단가 기억과 저장에서 섞인다.</summary>
    private static Product MatchProduct(IEnumerable<Product> source, string name, string spec, string unit, long preferredId = 0)
        => MatchProductEx(source, name, spec, unit, preferredId).product;

    /// <summary>명세서 품번표에 적힌 품번이 기존 품목의 품번과 일치하고 이름도(공백을 빼고) 같으면 그 품목(I-03).
    /// 같은 이름·규격의 품목(=한팩단가 등)이 여럿일 때 이름만으로는 정할 수 없으므로 품번을 근거로 쓴다.
    /// 동일 품번이 여럿이면(같은 물건 중복 등록) 정하지 않는다.</summary>
    private static Product MatchByOwnCode(IEnumerable<Product> products, string code, string name)
    {
        code = (code ?? "").Trim();
        // Whitespace is removed from the name before comparing, so "AB 12" and "AB12" count as the
        // same name.
        var key = string.Concat((name ?? "").Where(c => !char.IsWhiteSpace(c)));
        if (code.Length == 0 || key.Length == 0) return null;
        var hits = products.Where(p =>
            p.Code.Trim().Equals(code, StringComparison.OrdinalIgnoreCase)
                && string.Concat(p.Name.Where(c => !char.IsWhiteSpace(c))).Equals(key, StringComparison.OrdinalIgnoreCase))
            .Take(2).ToList();
        // Two products with the same code and name give no match.
        return hits.Count == 1 ? hits[0] : null;
    }

    /// <summary>테스트 전용: 인식 칸이 정한 자사 품번 일치 결과.</summary>
    internal static long MatchByOwnCodeForTest(IEnumerable<Product> products, string code, string name)
        => MatchByOwnCode(products, code, name)?.Id ?? 0;

    /// <summary>이름이 같고 규격·단위가 겹치는(비었거나 같은) 사용 중 품목이 둘 이상이면 모호하다.</summary>
    private static bool IsAmbiguousProductMatch(IEnumerable<Product> products, string name, string spec, string unit)
    {
        // Only active products count. An empty spec or unit on either side counts as overlapping,
        // so a spec-less product clashes with any spec.
        name = name.Trim(); spec = spec.Trim(); unit = unit.Trim();
        return products.Where(x => x.IsActive && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Where(x => (spec.Length == 0 || x.Spec.Length == 0 || x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase))
                     && (unit.Length == 0 || x.Unit.Length == 0 || x.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase)))
            .Take(2).Count() > 1;
    }

    /// <summary>테스트 전용: 품목 후보를 다시 만들고 그 품번 목록을 낸다.</summary>
    internal List<long> ItemCandIdsForTest()
    {
        // Rebuilds first so the ids reflect the current database and the typed supplier.
        BuildItemCands();
        return _cands.Select(c => c.ProductId).ToList();
    }

    private void MoveToQtyAfterPick(int rowIndex)
    {
        // If the grid refuses the move, focus stays where it was; the pick has already been
        // applied to the row.
        try { _items.CurrentCell = _items.Rows[rowIndex].Cells["Qty"]; }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
    }

    // ================================================================ 표 조작 (ItemOps.cs)

    private void RenumberItems()
    {
        // Numbers are 1-based and follow row order, so they are rewritten after rows are added.
        for (int i = 0; i < _items.Rows.Count; i++)
            _items.Rows[i].Cells["No"].Value = i + 1;
    }

    private int AddOneBlankRow()
    {
        // ProductId 같은 바인딩 셀을 먼저 채워 두지 않으면 품목 칸 값 대입 시 알림 주황 경고가 뜬다.
        int index = _items.Rows.Add();
        _items.Rows[index].Cells["ProductId"].Value = 0;
        RenumberItems();
        return index;
    }

    private void ApplyRowDefaults(DataGridViewRow row)
    {
        // Rows without a name are left alone, so a blank row never gets quantity 1.
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value))) return;   // 빈 시드 줄은 건드리지 않음
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Qty"].Value))) row.Cells["Qty"].Value = 1;
    }

    /// <summary>사용 중인 매입처에서 검색어와 맞는 것을 최대 8건.</summary>
    private List<Partner> FindSuppliers(string keyword)
        => PartnerMatch.Filter(_supplierCache.Where(x => x.IsActive), x => x.Name, keyword, 8);

    private void ShowSupplierMatches(List<Partner> matches, string emptyMessage, bool focusFirst = false)
    {
        // 버튼을 하나씩 넣고 재배치가 돌지 않게 — 안 그러면 매번 FlowLayout 재측정으로 MatchRow의
        // RightToLeft 거울 이중 차감(오른쪽 잘림)이 누적된다. 레이아웃은 닫힐 때 한 번만 돈다
        // (전자최종 MatchRow.SuspendLayout 포팅).
        _partnerMatchRow.SuspendLayout();
        // finally resumes layout even if building the buttons throws, so the row is never left
        // suspended.
        try { ShowSupplierMatchesCore(matches, emptyMessage, focusFirst); }
        finally { _partnerMatchRow.ResumeLayout(); }
    }

    private void ShowSupplierMatchesCore(List<Partner> matches, string emptyMessage, bool focusFirst)
    {
        // Clears the old buttons or hint first so results never pile up.
        ClearMatchRowControls();
        if (matches.Count == 0)
        {
            _partnerHint.Text = emptyMessage ?? "";
            // A null message shows an empty hint in the faint color; a reason for an empty result
            // shows in the danger color.
            _partnerHint.ForeColor = emptyMessage == null ? UiTheme.TextFaint : UiTheme.Danger;
            _partnerMatchRow.Controls.Add(_partnerHint);
            return;
        }
        _partnerMatchRow.Controls.AddRange(matches.Select(MakeSupplierButton).Cast<Control>().ToArray());
        // Focuses the first supplier button only when the caller asked for it and at least one
        // exists.
        if (focusFirst && _partnerMatchRow.Controls.Count > 0) _partnerMatchRow.Controls[0].Focus();
    }
}
