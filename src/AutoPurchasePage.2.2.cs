using System.Drawing.Printing;
using System.Text.Json;

namespace JalvaTec;

sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    readonly AppDb _db;
    readonly ScanImageViewer _viewer;
    readonly TextBox _pasteText;
    readonly DataGridView _items;
    readonly Label _total;
    readonly TextBox _partner;
    readonly TextBox _partnerSearch;
    readonly FlowLayoutPanel _partnerMatchRow;
    readonly Label _partnerHint;
    long _selectedSupplierId;          // 사용자가 직접 고른 매입처만(자동 추측 없음), 0=미선택
    readonly Label _sheetBanner;       // 여러 장 붙여넣기 때 "n장 중 k장" 쪽수 배너
    readonly List<PastedReceiptSplitter.Sheet> _pendingSheets;
    int _sheetIndex;
    AutoScanItem? _current;
    long _currentPartnerId;             // _current를 읽은 거래처ID
    readonly Dictionary<string, PriceStat> _priceCache;
    readonly HashSet<DataGridViewRow> _commissionOptOut;  // 이 매입에서 수수료 장부에 올리지 않기로 한 행
    List<Partner> _supplierCache;
    long _candPartnerId;                // 예측 캐시가 담긴 거래처 ID (0 = 아직 만들지 않음)
    List<ItemSuggest.Cand> _cands;
    GridItemAutoComplete? _autoComplete;
    readonly Label _offlineBanner;      // 오프라인 확정 드래프트를 띄울 때 보이는 배너
    string _totalFull, _totalShort;     // 합계 라벨의 넉넉한 문구와 좁을 때의 짧은 문구
    bool _scanIsOffline;                // 현재 스캔 결과가 오프라인 확정본인지 여부
    GeminiScanResult? _currentResult;          // 현재 명세 전체 OCR 결과
    ScanChecks.BizNoResult? _scanBizNo;        // 명세 사업자번호에 국세청 상태를 보탠 결과
    readonly Dictionary<DataGridViewRow, HashSet<string>> _humanCells;  // 사람이 직접 고친 칸
    bool _selectingScan;                                 // 스캔 행 채우기 중에는 표시를 찍지 않는다

    internal RawReceiptTextGuard.Verdict? LastRawReceiptVerdictForTest; // 마지막에 연 확인창의 판정

    /// <summary>시험 전용 — true면 메시지창을 만들지 않는다. 운영은 false라 동작이 같다.</summary>
    internal static bool SuppressMessagesForTest;

    // 명세서에 적힌 이름으로 등록된 상품을 찾는다. 이름만으로는 모호할 수 있어 규격·단위도 함께 본다.
    static (Product? product, string by, double score) MatchProductEx(IEnumerable<Product> source, string name, string spec, string unit, long preferredId = 0)
    {
        // The list is materialised because the source is enumerated several times below.
        var all = source.ToList();
        name = name.Trim(); spec = spec.Trim(); unit = unit.Trim();
        // 이름만으로 이미 등록된 후보
        var byName = all.Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // 미리 골라 둔 품목은, 같은 이름의 다른 품목이 없거나 모두 신규 코드(009xxx)일 때 규격·단위가 맞으면 그대로 쓴다.
        if (preferredId > 0)
        {
            var preferred = all.FirstOrDefault(x => x.Id == preferredId);
            // The preferred product wins only if no other product claims this exact name.
            // Same-named products are ignored when they are all in the new category with a 009
            // code. A stated spec and unit must still equal the preferred product's.
            if (preferred is { } && (byName.Count == 0 || byName.Any(x => x.Id == preferredId)
                || byName.All(x => (x.Category is "신규" or "신규품목") && x.Code.StartsWith("009", StringComparison.Ordinal)))
                && (spec.Length == 0 || preferred.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase))
                && (unit.Length == 0 || preferred.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase)))
                return (preferred, "alias", 1.0);
        }
        // 명세에 규격·단위가 적혀 있으면 그것까지 맞는 품목을 찾는다.
        if (spec.Length > 0 || unit.Length > 0)
        {
            // Take(2) is enough to tell "exactly one" from "several".
            var strict = byName.Where(x => (spec.Length == 0 || x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase))
                && (unit.Length == 0 || x.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase))).Take(2).ToList();
            if (strict.Count == 1) return (strict[0], "exact", 1.0);
            // No product matched both name and spec or unit, but the name is unique. If the spec
            // is not a measurement, trust the name as long as the registered product has some spec
            // and its unit does not contradict the row.
            if (strict.Count == 0 && byName.Count == 1 && spec.Length > 0 && !LooksLikeMeasure(spec))
            {
                if (byName[0].Spec.Trim().Length > 0
                    && (unit.Length == 0 || byName[0].Unit.Equals(unit, StringComparison.OrdinalIgnoreCase))) return (byName[0], "exact", 1.0);
            }
            // The name exists but nothing fits the stated spec or unit, so return no match. Fuzzy
            // matching is not tried here, because it could pick a different product.
            if (byName.Count > 0) return (null, "", 0); // 추측으로 저장하지 않고 걸어 둔다
        }
        if (byName.Count == 1) return (byName[0], "exact", 1.0);
        // Two or more products share the exact name and nothing narrowed them down, so leave the
        // row unmatched.
        if (byName.Count > 1) return (null, "", 0);
        // 이름이 완전히 같은 품목은 없더라도, 유사한 품목이 뚜렷이 하나면 연결한다(표시는 '퍼지'로 구분).
        double fr(Product x) => GeminiScanService.NameSimilarity(name, x.Name);
        // Fuzzy matching skips products whose size conflicts with the row. It keeps only scores of
        // 0.75 or more and looks at the best two. A single candidate is used. With two, the top
        // one is used only if it leads by 0.05 or more. For example, 0.85 vs 0.79 links to the
        // first, but 0.82 vs 0.78 links to nothing.
        var fuzzy = all.Where(x => !ProductSize.Conflicts(name, spec, x)).Select(x => (p: x, s: fr(x))).Where(x => x.s >= 0.75).OrderByDescending(x => x.s).Take(2).ToList();
        return fuzzy.Count == 1 || (fuzzy.Count == 2 && fuzzy[0].s - fuzzy[1].s >= 0.05)
            ? (fuzzy[0].p, "fuzzy", fuzzy[0].s) : (null, "", 0);
    }

    /// <summary>
    /// Returns 0 when no product matched.
    /// </summary>
    internal static long MatchProductIdForTest(IEnumerable<Product> products, string name, string spec, string unit, long preferredId = 0)
        => MatchProduct(products, name, spec, unit, preferredId)?.Id ?? 0;

    /// <summary>같은 이름으로 등록된 활성 품목이 둘 이상인지.</summary>
    static bool IsAmbiguousProductMatch(IEnumerable<Product> products, string name, string spec, string unit)
    {
        name = name.Trim(); spec = spec.Trim(); unit = unit.Trim();
        // An empty spec or unit on either the row or the product counts as agreeing. Only active
        // products count. Take(2) stops at the second hit.
        return products.Where(x => x.IsActive && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && (spec.Length == 0 || x.Spec.Length == 0 || x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase))
                && (unit.Length == 0 || x.Unit.Length == 0 || x.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase)))
            .Take(2).Count() > 1;
    }

    internal static bool IsAmbiguousProductMatchForTest(IEnumerable<Product> products, string name, string spec, string unit)
        => IsAmbiguousProductMatch(products, name, spec, unit);

    /// <summary>시험 전용 — 품목 이름란 후보열이 보여 줄 상품ID 목록(점수 순)을 돌려준다.</summary>
    internal List<long> ItemCandIdsForTest()
    {
        BuildItemCands();
        return _cands.Select(c => c.ProductId).ToList();
    }

    /// <summary>시험 전용 — 자동완성기의 IME 준비 여부.</summary>
    internal bool NameImeReadyForTest => _autoComplete?.NameImeReadyForTest ?? false;

    // 품목 이름란에서 고른 직후 수량으로 커서를 보낸다.
    void MoveToQtyAfterPick(int rowIndex)
    {
        // The row may have been removed or the column changed before this runs. In that case the
        // cursor simply stays where it is.
        try { _items.CurrentCell = _items.Rows[rowIndex].Cells["Qty"]; }
        catch (InvalidOperationException) { } catch (ArgumentException) { }   // 그 사이 행이 지워졌거나 칸이 바뀜
    }

    // 행 번호 칸을 1부터 다시 매긴다.
    void RenumberItems()
    {
        for (int i = 0; i < _items.Rows.Count; i++)
            _items.Rows[i].Cells["No"].Value = i + 1;
    }

    internal GridBarcodeScan? Scan { get; private set; }

    /// <summary>빈 품목 행 하나를 붙이고 번호를 다시 매긴다.</summary>
    int AddOneBlankRow()
    {
        // ProductId 0 marks a row not yet linked to a product.
        int i = _items.Rows.Add();
        _items.Rows[i].Cells["ProductId"].Value = 0;
        RenumberItems();
        return i;
    }

    /// <summary>행에 기본값을 채운다.</summary>
    void ApplyRowDefaults(DataGridViewRow row)
    {
        // 빈 입력행은 건너뜀.
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value))) return;
        // 수량 칸이 비어 있으면 1로 채움.
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Qty"].Value))) row.Cells["Qty"].Value = 1;
    }

    void PickPartner()
    {
        using var dlg = new PartnerSearchDialog(_db, PartnerKind.Supplier, null, "", null);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected is null) return;
        // 그 창에서 새 매입처를 만들었을 수 있으니 목록을 새로 읽는다
        _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");
        SelectSupplier(dlg.Selected);
    }

    // 이름의 일부를 써서 매입처 후보를 추려 보여 준다. 못 찾은 경우엔 그 까닭을 알려 준다.
    void SearchSupplier(bool focusFirst = false)
    {
        var keyword = _partnerSearch.Text.Trim();
        if (keyword.Length == 0) { ShowSupplierMatches(new List<Partner>(), null); return; }
        var hits = FindSuppliers(keyword);
        if (hits.Count == 0)
        {
            // The database is asked again only on a miss, so typing over cached hits costs no
            // query.
            _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");   // 캐시 밖에서 바뀌었을 수 있으니 한 번 물어본다
            hits = FindSuppliers(keyword);
        }
        ShowSupplierMatches(hits, hits.Count == 0 ? ExplainSupplierMiss(keyword) : null, focusFirst);
    }

    /// <summary>찾은 매입처가 없을 때 그 까닭을 풀어 준다.</summary>
    internal string ExplainSupplierMiss(string keyword)
    {
        // When SearchSupplier calls this, the cache has just been reread. A deactivated supplier
        // is reported before a store-only match.
        if (_supplierCache.Any(x => !x.IsActive && x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            return $"'{keyword}' 매입처는 사용 중지 상태입니다 — [3.매입처 관리]에서 다시 켤 수 있습니다";
        if (_db.GetPartners(PartnerKind.Store, "").Any(x => x.IsActive && x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            return $"'{keyword}' 은(는) 매출처로만 등록돼 있습니다 — 매입처로도 쓰려면 [＋ 신규 매입처]로 만들어 주세요";
        return $"'{keyword}' 로 찾은 매입처가 없습니다 — [＋ 신규 매입처]로 만들어 주세요";
    }

    List<Partner> FindSuppliers(string keyword) =>
        PartnerMatch.Filter(_supplierCache.Where(x => x.IsActive), x => x.Name, keyword, 8);

    void ShowSupplierMatches(List<Partner> matches, string? emptyMessage, bool focusFirst = false)
    {
        _partnerMatchRow.SuspendLayout();   // 후보 버튼을 모두 넣을 때까지 줄의 다시 배치를 미룬다.
        try { ShowSupplierMatchesCore(matches, emptyMessage, focusFirst); }
        finally { _partnerMatchRow.ResumeLayout(); }
    }

    void ShowSupplierMatchesCore(List<Partner> matches, string? emptyMessage, bool focusFirst)
    {
        ClearMatchRowControls();
        if (matches.Count == 0)
        {
            _partnerHint.Text = emptyMessage ?? "";
            _partnerHint.ForeColor = emptyMessage == null ? UiTheme.TextFaint : UiTheme.Danger;
            _partnerMatchRow.Controls.Add(_partnerHint);
            return;
        }
        _partnerMatchRow.Controls.AddRange(matches.Select(MakeSupplierButton).Cast<Control>().ToArray());
        if (focusFirst && _partnerMatchRow.Controls.Count > 0) _partnerMatchRow.Controls[0].Focus();
    }

    void SelectSupplier(Partner supplier)
    {
        // Compare with the old id before overwriting it. Otherwise "changed" would always be
        // false.
        var changed = _selectedSupplierId != supplier.Id;
        _selectedSupplierId = supplier.Id;
        _partner.Text = supplier.Name;
        _partner.ForeColor = UiTheme.TextStrong; _partner.BackColor = UiHelpers.PickedPartnerBack;
        _partnerSearch.Clear();
        ShowSupplierMatches(new List<Partner>(), null);
        _partnerHint.Text = "✔ " + supplier.Name + " 선택됨";
        _partnerHint.ForeColor = Color.FromArgb(20, 83, 45);
        // Item candidates are rebuilt even when the same supplier is picked again.
        BuildItemCands();            // 이 매입처와 오간 품목을 위로
        if (changed)
        {
            _currentPartnerId = supplier.Id;
            _priceCache.Clear();   // 공급사가 바뀌면 단가 이력도 다를 수 있다
            // While scan rows are being filled, recolouring and totals are left to the scan flow.
            if (!_selectingScan) { RecolorAllRows(); UpdateTotal(); RefreshPdaBanner(); }
        }
    }

    void ClearSupplier() => ClearSupplier(focus: true);
    internal Color PartnerBackForTest => _partner.BackColor;

    void ClearSupplier(bool focus)
    {
        _selectedSupplierId = 0;
        _currentPartnerId = 0;
        _candPartnerId = 0;   // 후보는 BuildItemCands가 다시 채운다
        _priceCache.Clear();
        _partner.Clear();
        _partner.ForeColor = UiTheme.TextMuted;
        _partner.BackColor = UiTheme.PanelBg;                        // 고른 것을 지운 뒤 선택 색이 남아 있지 않게
        ShowSupplierMatches(new List<Partner>(), null);
        if (focus) _partnerSearch.Focus();
    }

    // 현재 거래처 기준으로 모든 행의 빛깔을 갱신한다
    void RecolorAllRows()
    {
        foreach (DataGridViewRow row in _items.Rows) if (!row.IsNewRow) RecolorRow(row);
    }

    /// <summary>붙여넣은 글이 영수증 화면을 그대로 옮긴 글인지 보고, 그렇다면 표에 넣기 전에 확인을 받는다. 답이 아니오면 false.</summary>
    bool ConfirmRawReceiptText(string? text)
    {
        var verdict = RawReceiptTextGuard.Inspect(text);
        if (!verdict.IsRawDump) return true;
        // The verdict is recorded only when the text looks like a raw dump. In test mode such text
        // is always refused.
        LastRawReceiptVerdictForTest = verdict;
        if (SuppressMessagesForTest) return false;
        // No is the default button, so pressing Enter does not load the raw text.
        return MessageBox.Show(this, RawReceiptTextGuard.Advice(verdict) + "\n\n그래도 이대로 표에 넣을까요?",
            "영수증을 그대로 읽은 글 같습니다", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    // 붙여넣은 텍스트에서 매입처 이름을 찾아 매입처 칸까지 채운다.
    // 이미 고른 거래처는 바꾸지 않는다.
    void TryMatchSupplierFromText(string text)
    {
        // A supplier the user already picked is never replaced by a guess from the text.
        if (_selectedSupplierId > 0) return;
        var parties = PastedPartyNames.Extract(text);
        var core = PastedPartyNames.ChooseFor(parties, TransactionKind.Purchase, _db.GetSetting("company.name", ""));
        if (core.Length == 0) return;
        _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");
        // A name counts as a hit when either name contains the other. Exactly one hit is selected;
        // several show at most 8 buttons; none leaves the extracted name in the search box.
        var hits = _supplierCache.Where(x => x.IsActive && (x.Name.Contains(core, StringComparison.OrdinalIgnoreCase) || core.Contains(x.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        if (hits.Count == 1) SelectSupplier(hits[0]);
        else if (hits.Count > 1) ShowSupplierMatches(hits.Take(8).ToList(), null);
        else
        {
            _partnerSearch.Text = core;
            ShowSupplierMatches(new List<Partner>(), $"'{core}' 로 찾은 매입처가 없습니다 — [＋ 신규 매입처]로 만들어 주세요");
        }
    }

    void CreatePartner() => CreatePartner(ScanPrefillOrNull());

    // 새 매입처 창을 열고, 저장되면 그 매입처를 고른다. 사업자번호가 채워져 있으면 창이 뜨자마자 상태확인을 누른다.
    void CreatePartner(Partner? prefill)
    {
        using var dialog = new PartnerEditForm(PartnerKind.Supplier, prefill, _db);
        // Status check runs automatically only when the prefilled business number has exactly 10
        // digits.
        if (prefill != null && ScanChecks.Digits(prefill.BusinessNumber).Length == 10)
            dialog.Shown += (_, _) => FindButton(dialog, "상태확인")?.PerformClick();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var savedId = _db.SavePartner(dialog.Value);
        // The commission vendor can only be stored after SavePartner has returned the new id.
        _db.SetPartnerCommissionVendor(savedId, dialog.CommissionVendorId);
        _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");
        // Select from the reread list. If the saved id is not found there, nothing is selected.
        var saved = _supplierCache.FirstOrDefault(x => x.Id == savedId);
        if (saved != null) SelectSupplier(saved);
    }

    // 글자 일부로 자식 컨트롤 가운데 버튼을 찾는다(하위까지).
    static Button? FindButton(Control root, string textPart)
    {
        foreach (Control child in root.Controls)
        {
            if (child is Button button && button.Text.Contains(textPart, StringComparison.Ordinal)) return button;
            var nested = FindButton(child, textPart);
            if (nested != null) return nested;
        }
        return null;
    }

    /// <summary>매입처 새로 만들기 창에 넣을 명세 값 — 거래처가 정해져 있지 않고 명세에 값이 있을 때만</summary>
    Partner? ScanPrefillOrNull()
    {
        if (_current == null || _selectedSupplierId > 0) return null;
        var r = _currentResult;
        // The name read by OCR is preferred, and the current scan item's partner name is the
        // fallback.
        var bizName = (r?.PartnerName is { Length: > 0 } s ? s : _current.PartnerName).Trim();
        // 사업자번호는 국세청 상태가 문제없는 것만 넘긴다.
        var bizNum = _scanBizNo is { Verdict: ScanChecks.BizNoVerdict.Valid or ScanChecks.BizNoVerdict.Untracked }
            ? _scanBizNo.Formatted : "";
        // With neither a name nor a usable number there is nothing to prefill.
        if (bizName.Length == 0 && bizNum.Length == 0) return null;
        return new Partner(0, PartnerKind.Supplier, bizName, bizNum, (r?.Representative ?? "").Trim(), "",
            (r?.Address ?? "").Trim(), "", true, "", "", "", "", "", (r?.BizType ?? "").Trim(), (r?.BizItem ?? "").Trim(),
            "", "", "", "", "", "");
    }

    // 붙여넣기 글과 가져온 품목을 지워 다시 시작한다(저장한 매입은 손대지 않음).
    // 이미 행이 있으면 물어본다.
    void ClearPasteAndRows()
    {
        // Blank rows and the grid's new-row line do not count, so an empty grid clears without
        // asking.
        var hasRows = _items.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)));
        if (hasRows && !SuppressMessagesForTest && MessageBox.Show(this, "붙여넣은 글과 아래 표의 품목을 모두 삭제합니다.\n(저장한 매입은 그대로 남습니다)\n\n계속할까요?",
            "삭제 후 다시", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _pasteText.Clear();
        _items.Rows.Clear();
        // Human-edit marks and commission opt-outs are keyed by row objects, so they must go
        // together with the rows.
        _humanCells.Clear();
        _commissionOptOut.Clear();
        _scanIsOffline = false;
        _offlineBanner.Visible = false;
        UpdateTotal();
        ShowPastePanel(true);
    }

    // 붙여넣기 패널과 스캔 뷰어 사이를 전환한다(한쪽을 보일 때 반대쪽은 숨김)
    void ShowPastePanel(bool show)
    {
        _pasteText.Visible = show;
        _viewer.Visible = !show;
        if (show) { _pasteText.BringToFront(); _pasteText.Focus(); }
        else _viewer.BringToFront();
    }

    internal void PasteClipboardNow() => PasteFromClipboard();

    /// <summary>명세를 넣는 문은 하나다. 명세 링크나 영수증 사진이 보이면 그쪽으로, 아니면 글로 푼다</summary>
    internal async Task PasteAnyAsync()
    {
        // Read once, so every check below sees the same clipboard contents.
        var data = SafeClipboard();
        try
        {
            if (await TryImportSlipAsync(data)) return;               // 명세 링크와 사진
            var imageExpected = ScanFilesIn(data).Count > 0 || HasScanImage(data, false);
            if (imageExpected && await PasteScanAsync(data, false)) return;
        }
        catch (Exception ex) { Notice("붙여넣은 사진을 넣지 못했습니다: " + ex.Message, UiTheme.Warning); return; }
        if (Clipboard.ContainsText()) { PasteFromClipboard(); return; }
        Notice("붙일 것이 없습니다 — 영수증 사진·매입 글·명세표 링크를 복사(Ctrl+C)한 뒤 눌러 주세요.", UiTheme.Warning);
    }

    // ─── 클립보드 텍스트 붙여넣기 → 품목 표 ───

    // 클립보드에 있는 글을 붙여넣기 칸에 넣고 바로 푼다.
    void PasteFromClipboard()
    {
        var clip = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        ShowPastePanel(true);   // 글을 넣을 자리가 스캔 뷰어 뒤에 가려지지 않도록 — 먼저 보이게
        if (clip.Trim().Length == 0) { MessageBox.Show(this, "클립보드에 텍스트가 없습니다.\n휴대폰 앱 등으로 옮긴 매입 내용을 복사한 뒤 다시 눌러 주세요.", "텍스트 붙여넣기"); return; }
        // 비어 있지 않으면 덮어쓰지 않고 새 줄로 이어 붙인다.
        _pasteText.Text = _pasteText.Text.Trim().Length > 0 ? _pasteText.Text.TrimEnd() + Environment.NewLine + clip.Trim() : clip.Trim();
        ApplyPastedText();
    }

    // 붙여넣기 칸(_pasteText)의 글을 품목 표로 푼다(텍스트→품목 버튼과 같은 길).
    void ApplyPastedText()
    {
        var text = _pasteText.Text;
        if (text.Trim().Length == 0) { ShowPastePanel(true); MessageBox.Show(this, "붙여넣은 내용이 없습니다.", "텍스트 → 품목"); return; }
        if (!ConfirmRawReceiptText(text)) return;                       // 영수증 전체를 줄 단위로 옮긴 글은 품목으로 단정하지 않는다

        // 영수증을 장별로 갈라 여러 장이 들어 있으면, 한 장씩 저장 → 다음 장 자동 올림으로 넘길 준비를 한다.
        var sheets = PastedReceiptSplitter.Split(text);
        // Several receipts start at the first sheet. Each later sheet is loaded after the current
        // one is saved.
        if (sheets.Count > 1) { _pendingSheets.Clear(); _pendingSheets.AddRange(sheets); _sheetIndex = 0; LoadSheet(0); return; }
        // A single receipt drops any sheets left from an earlier paste, so LoadSheet cannot reach
        // them.
        _pendingSheets.Clear();
        _sheetIndex = 0;
        ApplyOneSheet(text);
    }

    // 분리된 장 하나를 표·매입처·합계에 올린다. 앞 장의 표와 입력칸은 비우고, 배너에 '몇 장째'를 띄운다.
    void LoadSheet(int index)
    {
        // An index outside the pending sheets is ignored, so the loaded sheet stays as it is.
        if (index < 0 || index >= _pendingSheets.Count) return;
        _sheetIndex = index;
        // Rows and the chosen supplier are cleared before the sheet is applied, because
        // TryMatchSupplierFromText returns early while a supplier is selected. Without this, every
        // later sheet would keep the first sheet's supplier.
        ClearRowsOnly();
        ClearSupplier();
        ApplyOneSheet(_pendingSheets[index].Text);
        UpdateSheetBanner();
    }

    void UpdateSheetBanner()
    {
        // The banner appears only when a paste held more than one receipt.
        if (_pendingSheets.Count <= 1) { _sheetBanner.Visible = false; return; }
        var s = _pendingSheets[_sheetIndex];
        var hint = s.PartnerHint.Length > 0 ? " · " + s.PartnerHint : "";
        _sheetBanner.Text = $"📄 붙여넣은 영수증 {_pendingSheets.Count}장 중 {_sheetIndex + 1}번째{hint}" +
            $"   —   이 장을 저장하면 다음 장이 자동으로 올라옵니다";
        _sheetBanner.Visible = true;
    }

    // 품목 행만 비운다(붙여넣기 글과 거래처는 그대로).
    void ClearRowsOnly()
    {
        _items.Rows.Clear();
        _humanCells.Clear();
        _commissionOptOut.Clear();
        UpdateTotal();
    }

    /// <summary>붙여넣은 글의 한 장을 품목 표에 올린다(거래처 채우기·부대 요금 행·합계).</summary>
    void ApplyOneSheet(string text)
    {
        // The supplier is settled before rows are added. This happens even when no item lines are
        // found.
        TryMatchSupplierFromText(text);
        var items = PurchaseTextParser.Parse(text);
        if (items.Count == 0)
        {
            MessageBox.Show(this, "품목으로 읽을 행을 찾지 못했습니다.\n\n" +
                "한 줄에 [품목명 규격 수량 단가] 순서로 있으면 잘 읽습니다.\n예)  대파 10kg 2 1,200", "텍스트 → 품목");
            return;
        }
        BuildItemCands();
        int count = 0;
        foreach (var it in items)
        {
            int i = AddOneBlankRow();
            var row = _items.Rows[i];
            row.Cells["Name"].Value = it.Name;
            row.Cells["Spec"].Value = it.Spec;
            row.Cells["Qty"].Value = it.Qty;
            row.Cells["UnitPrice"].Value = it.UnitPrice;
            // For example, qty 2 at 1,200 gives an amount of 2,400.
            row.Cells["Amount"].Value = it.Qty * it.UnitPrice;
            row.Cells["Raw"].Value = it.Raw;
            row.Cells["Barcode"].Value = it.Barcode;
            // This must run after Name, Spec and Barcode are filled, because it reads them back
            // from the row.
            ResolveTextRow(i);
            RefreshCommissionRow(row);
            RecolorRow(row);
            count++;
        }
        // 영수증에 적힌 부대 요금을 품목 표에 행으로 옮긴다.
        var (firstCharge, secondCharge) = ReceiptCharges.Extract(text);
        AddChargeRows(firstCharge, secondCharge, 0m);
        UpdateTotal();
        ShowPastePanel(false);                       // 표가 보이도록 입력 칸을 닫는다
        SetTotalText(_totalFull + $"    ·  붙여넣기로 {count}행을 읽었습니다", _totalShort + $" · {count}줄 읽음", _total.ForeColor);
    }

    // 붙여넣은 행 하나의 상품을 바로 정한다 — 명세에 적힌 상품바코드를 먼저 믿는다.
    // 바코드가 없으면, 같은 이름(규격으로 좁힌 뒤)이 정확히 하나일 때만 이름으로 연결한다.
    void ResolveTextRow(int rowIndex)
    {
        var row = _items.Rows[rowIndex];
        var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        if (name.Length == 0) return;
        var barcode = (Convert.ToString(row.Cells["Barcode"].Value) ?? "").Trim();
        // Barcodes shorter than 8 characters are ignored, and the row falls through to name
        // matching.
        if (barcode.Length >= 8)
        {
            var byBarcode = _db.FindProductIdByBarcode(barcode);
            if (byBarcode > 0)
            {
                // If the barcode's id is not in the product list, name matching below still runs.
                var p = _db.GetProducts("").FirstOrDefault(x => x.Id == byBarcode);
                if (p is not null) { row.Cells["ProductId"].Value = p.Id; row.Cells["Code"].Value = p.Code; row.Cells["Name"].Value = p.Name; row.Cells["MatchBy"].Value = "barcode"; ApplyProductSpec(row, p.Spec); return; }
            }
        }
        var spec = (Convert.ToString(row.Cells["Spec"].Value) ?? "").Trim();
        var hits = _db.GetProducts("").Where(x => x.IsActive && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // Narrow by spec only when it leaves at least one product. Otherwise several hits remain
        // and the row stays unmatched.
        if (hits.Count > 1 && spec.Length > 0) { var bySpec = hits.Where(x => x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase)).ToList(); if (bySpec.Count > 0) hits = bySpec; }
        // MatchBy becomes "exact" only when the product actually changes, so an earlier marker on
        // the same product is kept.
        if (hits.Count == 1) { if (PidOf(row) != hits[0].Id) row.Cells["MatchBy"].Value = "exact"; row.Cells["ProductId"].Value = hits[0].Id; row.Cells["Code"].Value = hits[0].Code; ApplyProductSpec(row, hits[0].Spec); }
    }

    // 행 직접 추가
    void AddManualItem()
    {
        BuildItemCands();
        while (_items.Rows.Count < 12) AddOneBlankRow();   // 입력칸 총 12칸
        foreach (DataGridViewRow r in _items.Rows)
            if (string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value))) { _items.CurrentCell = r.Cells["Name"]; _items.Focus(); break; }
    }
}
