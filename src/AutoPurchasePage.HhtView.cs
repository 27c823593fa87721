/*
 * Matches rows in the scan item grid to the lines of a PDA batch, then writes a banner and a
 * viewer caption about that batch, and supplies the meat columns, the meat toolbar and the meat
 * cell filler for the same grid. ApplyHhtView reads the batch from _db and pairs grid rows with
 * batch lines by position. It prefers the batch's goods id, falls back to creating a product from
 * a barcode, and records sale-price differences in the memo cell. CheckScansForTest ticks tree
 * nodes chosen by a predicate.
 */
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

    // ── 테스트용 노출 ──

    internal void CheckScansForTest(Func<AutoScanItem, bool> pick)
    {
        // Only goes two levels deep, groups and then their children. A child is ticked when its
        // Tag is an AutoScanItem that pick accepts, and no node is ever unticked.
        foreach (TreeNode group in _tree.Nodes)
            foreach (TreeNode node in group.Nodes)
                if (node.Tag is AutoScanItem item && pick(item))
                    node.Checked = true;
    }

    /// <summary>PDA 묶음의 줄(HhtLine)로 표 행의 품목을 맞추고 안내 글을 채워요.</summary>
    private void ApplyHhtView(AutoScanItem item)
    {
        // Scans that are not PDA scans, or whose batch is gone, return early and leave the banner
        // and caption as they were.
        if (!HhtBatches.IsHhtScan(item)) return;
        var batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(item));
        if (batch == null) return;
        var lines = HhtBatches.LinesOf(batch);
        var products = _productById.Count > 0 ? _productById : _db.GetProducts("").ToDictionary(p => p.Id);
        // Only this scan's rows with a non-empty name count. Their grid order is what pairs them
        // with batch lines.
        var thisRows = _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && ScanIdOf(r) == item.Id && Str(r, "Name").Length > 0).ToList();
        int syncedSale = 0;
        // Pairing stops at the shorter list. For example, 5 rows and 3 lines means only the first
        // 3 rows are touched.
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
                // The POS cache is built on first need through ??= and then reused for later rows
                // and later calls while the field stays set.
                var created = PosProductImport.CreateForBarcode(_db, line.Barcode,
                    _posCacheForHht ??= PosProductImport.PosCache(_db));
                // A result of zero or less means no product was created, so the row stays
                // unmatched.
                if (created > 0)
                {
                    var product = _db.GetProduct(created);
                    if (product != null)
                    {
                        row.Cells["ProductId"].Value = product.Id;
                        row.Cells["Code"].Value = product.Code;
                        row.Cells["Name"].Value = product.Name;
                        row.Cells["MatchBy"].Value = "exact";
                        // Empty parts are filtered out so that no stray " · " separator appears.
                        row.Cells["Memo"].Value = string.Join(" · ", new[] { Str(row, "Memo"), "포스 상품으로 새 품목" }.Where(s => s.Length > 0));
                        products[product.Id] = product;
                    }
                }
            }
            // 2) PDA가 보낸 판매가가 지금 판매가와 다르면 메모 칸에 적어 두고, 저장할 때 바꿀지 물어요.
            if (line.SalePrice is decimal listed && listed > 0 && PidOf(row) > 0
                && products.TryGetValue(PidOf(row), out var existing) && existing.DefaultSalePrice != listed)
            {
                // Reached only for a resolved product whose price differs. For example, listed
                // 1500 against a current 1200 adds a note and raises syncedSale to 1.
                var memo = Str(row, "Memo");
                row.Cells["Memo"].Value = string.Join(" · ", new[] { memo, $"PDA 판매가 {UiHelpers.Money(listed)}원(지금 {UiHelpers.Money(existing.DefaultSalePrice)}원)" }
                    .Where(s => s.Length > 0));
                syncedSale++;
            }
            // Recoloring comes after every cell change so the colour shows the final match state.
            RecolorRow(row);
            // Unmatched rows get a tooltip, and its wording depends on whether the line was
            // flagged Unknown.
            if (PidOf(row) <= 0)
                row.Cells["Name"].ToolTipText = line.Unknown ? "미등록 바코드 " + line.Barcode + " — 품목을 고르거나 품목명을 넣어 주세요. 저장하면 바코드를 그 품목에 이어 둡니다."
                    : "바로장부 품목에서 찾지 못했습니다 — 품목을 선택해 주세요.";
        }
        // Mode "R" selects the return wording, and any other mode is shown as a purchase.
        var banner = new List<string>
        {
            batch.Mode == "R"
                ? $"↩ PDA 반품 묶음 #{batch.Id} · {batch.DeviceName} · {batch.ReceivedAt:MM-dd HH:mm} — 표에는 플러스로 보이고 [저장]하면 마이너스(반품)로 들어갑니다."
                : $"📟 PDA 매입 묶음 #{batch.Id} · {batch.DeviceName} · {batch.ReceivedAt:MM-dd HH:mm} — 영수증과 맞춰 본 뒤 [저장]하세요.",
        };
        if (batch.SupplierId <= 0)
            banner.Add("⚠ PDA가 보낸 매입처 '" + (batch.SupplierName.Length > 0 ? batch.SupplierName : "없음") + "'를 바로장부에서 찾지 못했습니다 — 위에서 매입처를 선택해 주세요.");
        // This counts every row of the scan, including rows past the number of batch lines.
        int unmatched = thisRows.Count(r => PidOf(r) <= 0);
        if (unmatched > 0)
            banner.Add($"⚠ 품목을 못 찾은 줄 {unmatched}개(노란 줄, 미등록 바코드) — 품목을 고르거나 품목명을 넣어 주세요.");
        // Flags is split on commas, and only an exact "date" token triggers the warning.
        if (batch.Flags.Split(',').Contains("date"))
            banner.Add("⚠ PDA 거래일 " + batch.TradeDay + "이 멀어 받은 날로 넣었습니다 — 날짜를 확인해 주세요.");
        if (syncedSale > 0)
            banner.Add($"판매가가 지금과 다른 품목 {syncedSale}개(메모 칸) — 저장할 때 바꿀지 묻습니다.");
        _checkBanner.Text = string.Join("\n", banner);
        // The caption counts batch lines, not grid rows.
        var photoCount = lines.Count;
        _viewer.Caption = $"📟 PDA {(batch.Mode == "R" ? "반품" : "매입")} · {batch.DeviceName} · {photoCount}품목 · {StatusLabel(item.Status)}";
    }

    // 축산물 칸(박스·kg·이력번호·부위·축종·등급·냉장냉동)을 표 끝에 붙여요.

    private void AddMeatColumns()
    {
        // Columns go on in this order, so they appear at the end of the grid in this sequence.
        AddItemColumn(MeatBoxesColumn, MeatBoxesColumn, 46, false);
        AddItemColumn(MeatKgColumn, MeatKgColumn, 62, false);
        AddItemColumn(MeatTraceColumn, "이력번호", GridWidthStandard.Base(GridWidthStandard.Kind.Trace), false);
        AddItemColumn(MeatPartColumn, MeatPartColumn, 64, false);
        AddItemColumn(MeatSpeciesColumn, MeatSpeciesColumn, 1, false);
        AddItemColumn(MeatGradeColumn, MeatGradeColumn, 1, false);
        AddItemColumn(MeatColdColumn, MeatColdColumn, 1, false);
        // Shows thousands separators and at most two decimals, for example 1234.5 shows as
        // "1,234.5".
        _items.Columns[MeatKgColumn].DefaultCellStyle.Format = "#,##0.##";
        _items.Columns[MeatKgColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.Columns[MeatBoxesColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.Columns[MeatTraceColumn].ToolTipText = "이력번호(묶음번호) — 숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리. 빨간 칸은 사진과 대조해 수정하세요(프로그램이 글자를 고치지 않습니다).";
        _items.Columns[MeatTraceColumn].MinimumWidth = 90;
    }

    private Control BuildMeatBar()
    {
        // Handlers are wired once here. _meatText is added to the bar before the two buttons, so
        // it appears first.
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

    /// <summary>
    /// Null text fields from the scan line become trimmed empty strings.
    /// </summary>
    private void FillMeatCells(DataGridViewRow row, GeminiScanLine line, long productId)
    {
        row.Cells[MeatTraceColumn].Value = (line.TraceNo ?? "").Trim();
        row.Cells[MeatKgColumn].Value = line.Kg;
        row.Cells[MeatBoxesColumn].Value = line.Boxes;
        // 부위를 못 읽었어도 무게나 이력번호가 있으면 품목·옛 기록으로 미리 적어 둡니다.
        var part = (line.Part ?? "").Trim();
        // A part is suggested only when none was read and either the kg is positive or a trace
        // number exists. For example, Kg 12.3 with no part calls SuggestPart.
        if (part.Length == 0 && ((line.Kg is > 0m) || (line.TraceNo ?? "").Trim().Length > 0))
            part = MeatScan.SuggestPart(_db, productId, line.Name);
        row.Cells[MeatPartColumn].Value = part;
        row.Cells[MeatSpeciesColumn].Value = (line.Species ?? "").Trim();
        row.Cells[MeatGradeColumn].Value = (line.Grade ?? "").Trim();
        row.Cells[MeatColdColumn].Value = (line.ChilledFrozen ?? "").Trim();
    }
}
