using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    // ── 좌표 + 확인 창 (현재 화면) ──

    /// <summary>현재 확인하는 스캔 건을 화면에서 내립니다(장부에는 저장하지 않았을 때).</summary>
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
        _scanSupply = _scanVat = _scanDeposit = _scanGrand = 0;
        _items.Rows.Clear();
        _humanCells.Clear();
        _viewer.SetImage(null);
        _viewer.Text = "왼쪽 목록에서 스캔 건을 선택하면 사진이 여기에 보입니다";
        _viewer.Caption = "";
        UpdateTotal();
    }

    // ── 순서 15f: 스캔 목록 묶음 체크 → 휴지통으로 ──

    /// <summary>목록에서 체크한 스캔들(매입처 묶음 포함)</summary>
    private List<AutoScanItem> CheckedScanItems()
    {
        var checked_ = new List<AutoScanItem>();
        foreach (TreeNode group in _tree.Nodes)
        {
            foreach (TreeNode node in group.Nodes)
            {
                if (node.Checked && node.Tag is AutoScanItem item)
                    checked_.Add(item);
            }
        }
        return checked_;
    }

    /// <summary>[🗑 체크한 n건 휴지통으로] 버튼 글씨·활성을 맞춥니다.</summary>
    private void UpdateTrashButton()
    {
        int n = CheckedScanItems().Count(x => x.Status != "저장완료");
        _trashButton.Text = n > 0 ? $"🗑 체크한 {n}건 휴지통으로" : "🗑 체크한 건 휴지통으로";
        _trashButton.Enabled = n > 0;
    }

    /// <summary>체크한 스캔들을 휴지통으로. 저장완료 건은 장부 이력이라 옮기지 않습니다.</summary>
    private void TrashChecked()
    {
        var checked_ = CheckedScanItems();
        var targets = checked_.Where(x => x.Status != "저장완료").ToList();
        int kept = checked_.Count - targets.Count;
        if (targets.Count == 0)
        {
            if (SuppressMessagesForTest) return;
            MessageBox.Show(this, kept > 0
                ? "체크한 건이 모두 저장완료(이미 장부에 들어간 이력)라 옮기지 않았습니다."
                : "왼쪽 스캔 목록의 체크 칸으로 휴지통에 보낼 건을 선택하세요.\n매입처 묶음 칸을 체크하면 그 안의 건이 모두 골라집니다.",
                "휴지통으로");
            return;
        }
        var note = kept > 0 ? $"\n(저장완료 {kept}건은 장부 이력이라 그대로 둡니다.)" : "";
        if (!SuppressMessagesForTest && MessageBox.Show(this,
            $"체크한 스캔 {targets.Count}건을 휴지통으로 보낼까요?{note}\n\n" +
            "· 매출·매입 원장(이미 저장한 전표)에는 영향이 없습니다.\n" +
            "· 30일 안에 [휴지통]에서 복원할 수 있습니다.",
            "휴지통으로", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _db.TrashAutoScanItems(targets);
        if (_current != null && targets.Any(x => x.Id == _current.Id))
            ClearCurrentScan();
        _checkedScanIds.Clear();
        RefreshTree();
    }

    // ── 테스트용 노출 ──

    internal void CheckScansForTest(Func<AutoScanItem, bool> pick)
    {
        foreach (TreeNode group in _tree.Nodes)
            foreach (TreeNode node in group.Nodes)
                if (node.Tag is AutoScanItem item && pick(item))
                    node.Checked = true;
    }

    internal int CheckGroupForTest(int index)
    {
        var group = _tree.Nodes[index];
        group.Checked = true;
        foreach (TreeNode node in group.Nodes)
            node.Checked = true;
        return group.Nodes.Count;
    }

    internal int CheckedCountForTest => CheckedScanItems().Count;

    internal string TrashButtonTextForTest => _trashButton.Text;

    internal void TrashCheckedForTest() => TrashChecked();

    internal void RefreshTreeForTest() => RefreshTree();

    internal int SalePriceChangedForTest { get; private set; }

    /// <summary>마지막으로 저장한 전표 번호(테스트가 저장됐는지 확인)</summary>
    internal long LastSavedTxIdForTest => _lastSavedTxId;

    // ── 순서 15g: 판매단가 일괄 적용(원가 × 마진) ──

    /// <summary>일괄 적용 대상: 고른 행 중 이 표에 있고 품목명이 있는 행만(특수 행은 뺍니다)</summary>
    private List<DataGridViewRow> MarginTargetRows() =>
        _menuRows.Where(r => r.DataGridView == _items && r.Tag is not true && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value))).ToList();

    /// <summary>행의 원가(단가 + 줄별 수수료)</summary>
    private static decimal SaleRowCost(DataGridViewRow row) =>
        PurchaseMath.EffectiveUnitCost(
            UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
            UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
            UiHelpers.DecimalFrom(row.Cells["CommissionAmount"].Value),
            UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value));

    private void AskBulkMargin()
    {
        var targetRows = MarginTargetRows();
        if (targetRows.Count == 0) return;
        var conf = PurchaseSalePrice.AskMargin(this, _db, targetRows.Count);
        if (conf == null) return;
        int filled = PurchaseSalePrice.ApplyMargin(_items, targetRows, conf.Value.percent, conf.Value.value, conf.Value.roundTo, SaleRowCost);
        if (filled < targetRows.Count && !SuppressMessagesForTest)
            MessageBox.Show(this, $"{targetRows.Count - filled}행은 매입단가가 없어 넣지 못했습니다.", "판매단가 일괄 적용");
    }

    /// <summary>순서 15g 테스트용 — _menuRows 대신 이 행들을 대상으로 일괄 적용</summary>
    internal int ApplyMarginForTest(IEnumerable<int> rowIndexes, bool percent, decimal value, int roundTo)
    {
        _menuRows = rowIndexes.Select(i => _items.Rows[i]).ToList();
        return PurchaseSalePrice.ApplyMargin(_items, MarginTargetRows(), percent, value, roundTo, SaleRowCost);
    }

    /// <summary>순서 15g 테스트용 — 스캔 없이 특정 행의 특정 칸을 바꿉니다(사람 손 수정 모사)</summary>
    internal void SetItemCellForTest(int rowIndex, string column, object value)
    {
        _items.Rows[rowIndex].Cells[column].Value = value;
        if (column == "Name") _items.Rows[rowIndex].Cells["MatchBy"].Value = "user";
    }

    /// <summary>PDA 묶음의 반품 여부(메모 끝이 '· 반품')</summary>
    private static bool IsHhtReturnMemo(AutoScanItem item) =>
        (item.Memo ?? "").EndsWith("· 반품", StringComparison.Ordinal);

    /// <summary>PDA 묶음 색(단계 E) — 반품은 판매 빨강·매입은 매입 파랑으로 보여 헷갈리지 않게 갈라요.</summary>
    internal static Color HhtTreeColorFor(AutoScanItem item) => item.Status switch
    {
        "스캔완료" => IsHhtReturnMemo(item) ? UiTheme.Danger : HhtPendingPurchaseColor,
        "대기" => IsHhtReturnMemo(item) ? UiTheme.Danger : UiTheme.TextStrong,
        "실패" => UiTheme.Danger,
        _ => TreeDoneGrey,
    };

    /// <summary>트리의 📟 PDA 묶음 그룹(끝나지 않은 건만, 최근 것부터)</summary>
    private List<AutoScanItem> AddHhtTreeGroup(List<AutoScanItem> items, Func<AutoScanItem, string> dupMark)
    {
        var hht = items.Where(x => HhtBatches.IsHhtScan(x) && IsUnfinished(x.Status))
            .OrderByDescending(x => x.Id).ToList();
        if (hht.Count == 0) return hht;
        var group = new TreeNode($"📟 PDA ({hht.Count})")
        { NodeFont = TreeGroupFont, ForeColor = HhtPendingPurchaseColor };
        foreach (var scan in hht)
        {
            var memo = scan.Memo ?? "";
            var when = memo.Length >= 15 && memo.StartsWith("PDA ", StringComparison.Ordinal)
                ? memo.Substring(4, 11) : scan.ScanDate.ToString("MM-dd HH:mm");
            var supplier = string.IsNullOrWhiteSpace(scan.PartnerName) ? "매입처 미정" : scan.PartnerName;
            var itemCount = ItemCountOf(scan);
            group.Nodes.Add(new TreeNode(
                $"{(IsHhtReturnMemo(scan) ? "↩ 반품" : "📟")} {when} · {supplier} · {itemCount}품목 · {UiHelpers.Money(scan.TotalAmount)}원 · {StatusLabel(scan.Status)}{dupMark(scan)}")
            { Tag = scan, ForeColor = HhtTreeColorFor(scan), NodeFont = scan.Status == "스캔완료" ? TreePendingFont : null });
        }
        _tree.Nodes.Add(group);
        group.Expand();
        return hht;
    }

    /// <summary>PDA가 고른 매입처가 있으면 자동으로 골라요 — 영수증과 맞춰 보고 바꿀 수 있어요.</summary>
    private bool ResolveHhtSupplier(AutoScanItem item)
    {
        var batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(item));
        var supplier = batch != null && batch.SupplierId > 0 ? _db.GetPartner(batch.SupplierId) : null;
        if (supplier == null || !supplier.IsActive || supplier.Kind != PartnerKind.Supplier) return false;
        SelectSupplier(supplier);
        _partnerHint.Text = "✔ " + supplier.Name + " 선택됨 · PDA에서 선택한 매입처";
        return true;
    }

    /// <summary>PDA 묶음의 줄(HhtLine)로 표 행의 품목을 맞추고 안내 글을 채워요.</summary>
    private void ApplyHhtView(AutoScanItem item)
    {
        if (!HhtBatches.IsHhtScan(item)) return;
        var batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(item));
        if (batch == null) return;
        var lines = HhtBatches.LinesOf(batch);
        var products = _productById.Count > 0 ? _productById : _db.GetProducts("").ToDictionary(p => p.Id);
        var thisRows = _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && ScanIdOf(r) == item.Id && Str(r, "Name").Length > 0).ToList();
        int syncedSale = 0;
        for (int i = 0; i < thisRows.Count && i < lines.Count; i++)
        {
            var row = thisRows[i];
            var line = lines[i];
            // 1) PDA가 보낸 품목번호가 있으면 이름으로 잡은 품목보다 그쪽을 믿어요.
            if (line.GoodsId > 0 && products.TryGetValue(line.GoodsId, out var exact) && PidOf(row) != exact.Id)
            {
                row.Cells["ProductId"].Value = exact.Id;
                row.Cells["Code"].Value = exact.Code;
                row.Cells["Name"].Value = exact.Name;
                row.Cells["MatchBy"].Value = "exact";
            }
            // 품목을 못 찾았고 PDA가 바코드를 보냈으면 포스 상품 정보로 새 품목을 만들어요.
            if (PidOf(row) <= 0 && line.GoodsId <= 0 && line.Barcode.Length >= 4)
            {
                var created = PosProductImport.CreateForBarcode(_db, line.Barcode,
                    _posCacheForHht ??= PosProductImport.PosCache(_db));
                if (created > 0)
                {
                    var product = _db.GetProduct(created);
                    if (product != null)
                    {
                        row.Cells["ProductId"].Value = product.Id;
                        row.Cells["Code"].Value = product.Code;
                        row.Cells["Name"].Value = product.Name;
                        row.Cells["MatchBy"].Value = "exact";
                        row.Cells["Memo"].Value = string.Join(" · ", new[] { Str(row, "Memo"), "포스 상품으로 새 품목" }.Where(s => s.Length > 0));
                        products[product.Id] = product;
                    }
                }
            }
            // 2) PDA가 보낸 판매가가 지금 판매가와 다르면 메모 칸에 적어 두고, 저장할 때 바꿀지 물어요.
            if (line.SalePrice is decimal listed && listed > 0 && PidOf(row) > 0
                && products.TryGetValue(PidOf(row), out var existing) && existing.DefaultSalePrice != listed)
            {
                var memo = Str(row, "Memo");
                row.Cells["Memo"].Value = string.Join(" · ", new[] { memo, $"PDA 판매가 {UiHelpers.Money(listed)}원(지금 {UiHelpers.Money(existing.DefaultSalePrice)}원)" }
                    .Where(s => s.Length > 0));
                syncedSale++;
            }
            RecolorRow(row);
            if (PidOf(row) <= 0)
                row.Cells["Name"].ToolTipText = line.Unknown ? "미등록 바코드 " + line.Barcode + " — 품목을 고르거나 품목명을 넣어 주세요. 저장하면 바코드를 그 품목에 이어 둡니다."
                    : "바로장부 품목에서 찾지 못했습니다 — 품목을 선택해 주세요.";
        }
        var banner = new List<string>
        {
            batch.Mode == "R"
                ? $"↩ PDA 반품 묶음 #{batch.Id} · {batch.DeviceName} · {batch.ReceivedAt:MM-dd HH:mm} — 표에는 플러스로 보이고 [저장]하면 마이너스(반품)로 들어갑니다."
                : $"📟 PDA 매입 묶음 #{batch.Id} · {batch.DeviceName} · {batch.ReceivedAt:MM-dd HH:mm} — 영수증과 맞춰 본 뒤 [저장]하세요.",
        };
        if (batch.SupplierId <= 0)
            banner.Add("⚠ PDA가 보낸 매입처 '" + (batch.SupplierName.Length > 0 ? batch.SupplierName : "없음") + "'를 바로장부에서 찾지 못했습니다 — 위에서 매입처를 선택해 주세요.");
        int unmatched = thisRows.Count(r => PidOf(r) <= 0);
        if (unmatched > 0)
            banner.Add($"⚠ 품목을 못 찾은 줄 {unmatched}개(노란 줄, 미등록 바코드) — 품목을 고르거나 품목명을 넣어 주세요.");
        if (batch.Flags.Split(',').Contains("date"))
            banner.Add("⚠ PDA 거래일 " + batch.TradeDay + "이 멀어 받은 날로 넣었습니다 — 날짜를 확인해 주세요.");
        if (syncedSale > 0)
            banner.Add($"판매가가 지금과 다른 품목 {syncedSale}개(메모 칸) — 저장할 때 바꿀지 묻습니다.");
        _checkBanner.Text = string.Join("\n", banner);
        var photoCount = lines.Count;
        _viewer.Caption = $"📟 PDA {(batch.Mode == "R" ? "반품" : "매입")} · {batch.DeviceName} · {photoCount}품목 · {StatusLabel(item.Status)}";
    }

    /// <summary>PDA 묶음을 저장하기 전 검사 — 미등록 바코드 줄이 남았거나 반품과 매입이 섞이면 막아요.</summary>
    private bool HhtCheckBeforeSave()
    {
        if (!HhtBatches.IsHhtScan(_current) && !_merged.Any(HhtBatches.IsHhtScan)) return true;
        // 단계 A 보강: 품목을 못 잡은 미등록 바코드 줄이 남아 있으면 저장을 막아요 — 품목을 고르거나 품목명을 넣으면 풀려요.
        var unmatched = _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && r.Tag is not true
                && Str(r, "Name").StartsWith("미등록 바코드 ", StringComparison.Ordinal)
                && UiHelpers.DecimalFrom(r.Cells["Qty"].Value) > 0).ToList();
        if (unmatched.Count > 0)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, $"미등록 바코드 줄 {unmatched.Count}개가 남아 있습니다.\n\n" +
                    "품목명 칸에서 품목을 고르거나 새 품목 이름을 넣어 주세요.\n" +
                    "필요 없는 줄이면 [취소]하세요.", "PDA 매입");
            return false;
        }
        // 단계 E: 반품과 매입은 한 전표에 합쳐 저장할 수 없어요.
        var hhtModes = (_merged.Concat(_current != null ? new[] { _current } : Array.Empty<AutoScanItem>()))
            .Where(HhtBatches.IsHhtScan)
            .Select(s => _db.GetHhtBatch(HhtBatches.BatchIdOf(s))?.Mode ?? "P")
            .Distinct().ToList();
        bool hasNormal = _merged.Concat(_current != null ? new[] { _current } : Array.Empty<AutoScanItem>())
            .Any(s => !HhtBatches.IsHhtScan(s));
        if (hhtModes.Contains("R") && (hhtModes.Count > 1 || hasNormal))
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "PDA 반품 묶음에 매입 건을 합쳐 저장할 수 없습니다.\n반품은 따로 저장해 주세요.", "PDA 반품");
            return false;
        }
        return true;
    }

    /// <summary>지금 보고 있는 PDA 묶음이 반품이면 -1, 아니면 1.</summary>
    private int HhtQtySign() =>
        HhtBatches.IsHhtScan(_current) && _db.GetHhtBatch(HhtBatches.BatchIdOf(_current))?.Mode == "R" ? -1 : 1;

    /// <summary>저장한 뒤(단계 A) — 묶음을 저장됨으로 표시하고, 판매가가 달라진 품목만 사람에게 물어 바꿔요(암묵 갱신 금지).</summary>
    private void AfterHhtSaved(AutoScanItem scan, long txId)
    {
        var batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(scan));
        if (batch == null) return;
        _db.MarkHhtBatchSaved(batch.Id, txId);
        var lines = HhtBatches.LinesOf(batch);
        var products = _db.GetProducts("").ToDictionary(p => p.Id);
        var changes = new Dictionary<long, (Product Product, decimal NewSale)>();
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow || row.Tag is true || ScanIdOf(row) != scan.Id) continue;
            if (UiHelpers.DecimalFrom(row.Cells["Qty"].Value) <= 0) continue;
            var barcode = Str(row, "Barcode");
            var raw = Str(row, "Raw");
            var line = lines.FirstOrDefault(l => barcode.Length > 0 && (l.MatchedBarcode == barcode || l.Barcode == barcode))
                    ?? lines.FirstOrDefault(l => l.Name == raw);
            if (line?.SalePrice is not decimal listed || listed <= 0) continue;
            long productId = PidOf(row) > 0 ? PidOf(row)
                : barcode.Length >= 8 ? _db.FindProductIdByBarcode(barcode) : 0;
            if (productId > 0 && products.TryGetValue(productId, out var product)
                && product.DefaultSalePrice != listed && !changes.ContainsKey(productId))
                changes[productId] = (product, listed);
        }
        if (changes.Count == 0) return;
        var lines2 = string.Join("\n", changes.Values.Take(10).Select(c =>
            $" - {c.Product.Name}{(c.Product.Spec.Length > 0 ? " (" + c.Product.Spec + ")" : "")}: {UiHelpers.Money(c.Product.DefaultSalePrice)}원 → {UiHelpers.Money(c.NewSale)}원"));
        LastHhtSalePriceQuestionForTest = $"PDA에서 넣은 판매가가 지금 판매가와 다른 품목이 {changes.Count}개 있습니다.\n\n{lines2}" +
            (changes.Count > 10 ? $"\n - 외 {changes.Count - 10}개" : "") +
            "\n\n품목 관리의 판매가를 PDA 값으로 바꿀까요?";
        bool yes = HhtSalePriceAnswerForTest is { } answerForTest ? answerForTest(LastHhtSalePriceQuestionForTest) : Confirm("PDA 판매가", LastHhtSalePriceQuestionForTest);
        if (!yes) return;
        foreach (var c in changes.Values)
        {
            var updated = c.Product with { DefaultSalePrice = c.NewSale };
            _db.SaveProduct(updated, "PDA 판매가", $"PDA 묶음 #{batch.Id}");
        }
    }

    // 축산물 칸(박스·kg·이력번호·부위·축종·등급·냉장냉동)을 표 끝에 붙여요.

    private void AddMeatColumns()
    {
        AddItemColumn(MeatBoxesColumn, MeatBoxesColumn, 46, false);
        AddItemColumn(MeatKgColumn, MeatKgColumn, 62, false);
        AddItemColumn(MeatTraceColumn, "이력번호", GridWidthStandard.Base(GridWidthStandard.Kind.Trace), false);
        AddItemColumn(MeatPartColumn, MeatPartColumn, 64, false);
        AddItemColumn(MeatSpeciesColumn, MeatSpeciesColumn, 1, false);
        AddItemColumn(MeatGradeColumn, MeatGradeColumn, 1, false);
        AddItemColumn(MeatColdColumn, MeatColdColumn, 1, false);
        _items.Columns[MeatKgColumn].DefaultCellStyle.Format = "#,##0.##";
        _items.Columns[MeatKgColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.Columns[MeatBoxesColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.Columns[MeatTraceColumn].ToolTipText = "이력번호(묶음번호) — 숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리. 빨간 칸은 사진과 대조해 수정하세요(프로그램이 글자를 고치지 않습니다).";
        _items.Columns[MeatTraceColumn].MinimumWidth = 90;
    }

    private Control BuildMeatBar()
    {
        _meatSplitButton = UiHelpers.SoftButton("✂ 행 분할");
        _meatSplitButton.AutoSize = true;
        new HelpTip().SetToolTip(_meatSplitButton, "한 줄에 이력번호가 여러 개면, 선택한 행을 둘로 나눠 번호마다 한 줄씩 적습니다(kg·금액을 나눕니다).");
        _meatSplitButton.Click += (_, _) => SplitMeatRow();
        _meatKeepButton = UiHelpers.SoftButton("🗂 서류함에 보관");
        _meatKeepButton.AutoSize = true;
        new HelpTip().SetToolTip(_meatKeepButton, "이 사진을 축산물 관리 > 서류함에 원본으로 보관합니다. 매입 전표는 만들지 않습니다.");
        _meatKeepButton.Click += (_, _) => KeepScanAsDocument();
        _meatBar.Controls.AddRange(new Control[] { _meatText, _meatSplitButton, _meatKeepButton });
        return _meatBar;
    }

    private void FillMeatCells(DataGridViewRow row, GeminiScanLine line, long productId)
    {
        row.Cells[MeatTraceColumn].Value = (line.TraceNo ?? "").Trim();
        row.Cells[MeatKgColumn].Value = line.Kg;
        row.Cells[MeatBoxesColumn].Value = line.Boxes;
        // 부위를 못 읽었어도 무게나 이력번호가 있으면 품목·옛 기록으로 미리 적어 둡니다.
        var part = (line.Part ?? "").Trim();
        if (part.Length == 0 && ((line.Kg is > 0m) || (line.TraceNo ?? "").Trim().Length > 0))
            part = MeatScan.SuggestPart(_db, productId, line.Name);
        row.Cells[MeatPartColumn].Value = part;
        row.Cells[MeatSpeciesColumn].Value = (line.Species ?? "").Trim();
        row.Cells[MeatGradeColumn].Value = (line.Grade ?? "").Trim();
        row.Cells[MeatColdColumn].Value = (line.ChilledFrozen ?? "").Trim();
    }
}
