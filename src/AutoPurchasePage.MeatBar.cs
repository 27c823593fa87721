using System.Diagnostics;
using System.Globalization;
using System.Collections.Concurrent;
using System.Linq;

namespace JalvaTec;
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// Finishes a purchase save that came from a PDA (HHT) batch. It first marks the batch as saved
    /// against txId. It then gathers every product whose PDA sale price differs from its current
    /// default sale price and asks whether to copy the PDA prices into product management.
    /// </summary>
    private void AfterHhtSaved(AutoScanItem scan, long txId)
    {
        // 받은 묶음을 '저장됨'으로 표시
        HhtBatchRow? batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(scan));
        // When no batch matches the scan's batch id, nothing is marked and no price comparison
        // runs.
        if (batch == null)
        {
            return;
        }

        _db.MarkHhtBatchSaved(batch.Id, txId);

        // 저장된 줄 중 PDA 판매가가 지금 품목 판매가와 다른 품목을 모은다
        List<HhtLine> lines = HhtBatches.LinesOf(batch);
        // All products are keyed by Id, so each row's product id is looked up in memory inside the
        // loop.
        Dictionary<long, Product> products = _db.GetProducts("").ToDictionary(p => p.Id);
        Dictionary<long, (Product Product, decimal Cost)> changed = [];
        foreach (DataGridViewRow entry in _items.Rows)
        {
            // Skips the new-row placeholder, rows tagged true, rows from other scans and rows
            // whose quantity is zero or negative.
            if (entry.IsNewRow || entry.Tag is true || ScanIdOf(entry) != scan.Id || UiHelpers.DecimalFrom(entry.Cells["Qty"].Value) <= 0)
            {
                continue;
            }

            string barcode = Str(entry, "Barcode");
            string raw = Str(entry, "Raw");
            // Barcode matching, against either the matched or the raw PDA barcode, is tried first
            // but only when the row has a barcode. Otherwise, or when that finds nothing, the line
            // whose name equals the row's Raw text is used.
            HhtLine? line = lines.FirstOrDefault(l => barcode.Length > 0 && (l.MatchedBarcode == barcode || l.Barcode == barcode))
                ?? lines.FirstOrDefault(l => l.Name == raw);
            // Lines without a PDA sale price, or with zero or a negative one, give nothing to
            // compare.
            if (line?.SalePrice is not { } pdaPrice || pdaPrice <= 0)
            {
                continue;
            }

            // The row's own product id wins. Otherwise a barcode of at least 8 characters is
            // looked up in the database, and anything shorter yields 0, so the row is skipped.
            long pid = PidOf(entry) > 0 ? PidOf(entry) : barcode.Length >= 8 ? _db.FindProductIdByBarcode(barcode) : 0;
            // Only the first row seen for a product is kept, so duplicate rows of the same product
            // cannot add a second price.
            if (pid > 0 && products.TryGetValue(pid, out Product? product) && product.DefaultSalePrice != pdaPrice
                && !changed.ContainsKey(pid))
            {
                changed[pid] = (product, pdaPrice);
            }
        }

        if (changed.Count == 0)
        {
            return;
        }

        // At most 10 items are previewed; with 13 changed items the question lists 10 and then
        // adds a line saying 3 more.
        string preview = string.Join("\n", changed.Values.Take(10).Select(c => $" - {c.Product.Name}{(c.Product.Spec.Length > 0 ? " (" + c.Product.Spec + ")" : "")}: {UiHelpers.Money(c.Product.DefaultSalePrice)}원 → {UiHelpers.Money(c.Cost)}원"));
        string question = $"PDA에서 넣은 판매가가 지금 판매가와 다른 품목이 {changed.Count}개 있습니다.\n\n{preview}{(changed.Count > 10 ? $"\n - 외 {changed.Count - 10}개" : "")}\n\n품목 관리의 판매가를 PDA 값으로 바꿀까요?";
        LastHhtSalePriceQuestionForTest = question;
        // The question is always stored for tests. When a test answer delegate is set it decides
        // instead of the confirmation dialog.
        bool change = HhtSalePriceAnswerForTest is { } answer ? answer(question) : Confirm("PDA 판매가", question);
        if (!change)
        {
            return;
        }

        foreach ((Product product, decimal cost) in changed.Values)
        {
            // The record copy changes only DefaultSalePrice. The tuple's Cost field holds the PDA
            // sale price, and the batch id is passed as the change note.
            _db.SaveProduct(product with { DefaultSalePrice = cost }, "PDA 판매가", $"PDA 묶음 #{batch.Id}");
        }
    }

    private void ResetMeatMode()
    {
        // Printed-page tracking is cleared before the meat mode is reset.
        _printedPages.Clear();
        SetMeatMode(null);
    }

    /// <summary>축산물 안내 막대를 갱신한다: 증명서 안내, 이력번호 칸 점검 결과, 판독 경고(결과가 없으면 앞서 띄운 경고를 유지한다).</summary>
    private void UpdateMeatBar(GeminiScanResult? result = null)
    {
        List<string> parts = [];
        // A grade certificate notice replaces the meat summary; the two never appear together.
        if (_docKind == "grade_cert")
        {
            parts.Add("📄 등급판정·도축검사 증명서로 보입니다 — 매입 전표를 만들지 않습니다. 오른쪽 [🗂 서류함에 보관]을 누르세요.");
        }
        else if (_meatMode)
        {
            List<DataGridViewRow> rows = MeatRows().ToList();
            int bad = rows.Count(r => MeatScan.Trace(Str(r, MeatTraceColumn)) == MeatScan.TraceState.Bad);
            int empty = rows.Count(r => MeatScan.Trace(Str(r, MeatTraceColumn)) == MeatScan.TraceState.Empty);
            string text = $"🥩 축산물 명세서 — {rows.Count}줄 · 저장하면 이력번호 원장에 자동 등록하고 사진은 서류함에 보관합니다.";
            // Bad and empty trace cells are counted separately but reported together; for example,
            // 2 bad and 1 empty give "3줄(형식 틀림 2 · 빈 칸 1)".
            if (bad + empty > 0)
            {
                text += $"\n   빨간 이력번호 칸 {bad + empty}줄(형식 틀림 {bad} · 빈 칸 {empty}) — 사진과 대조해 수정하세요. 그대로 저장하면 '이력번호 확인 필요'로 남습니다.";
            }
            parts.Add(text);
        }

        if (result != null)
        {
            // Warnings that start with 이력번호 or 등급판정 are dropped. The rest get the "   ⚠" prefix
            // that the branch below relies on to recognise them later.
            parts.AddRange(MeatScan.Warnings(result, _db).Where(w => !w.StartsWith("이력번호", StringComparison.Ordinal) && !w.StartsWith("등급판정", StringComparison.Ordinal)).Select(w => "   ⚠ " + w));
        }
        else if (_meatBar.Tag is string kept)
        {
            // Without a new result, only the prefixed warning lines from the last composed text
            // are carried over, and the summary lines are rebuilt fresh.
            parts.AddRange(kept.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(x => x.StartsWith("   ⚠", StringComparison.Ordinal)));
        }

        // Tag keeps the composed text so the next call without a result can recover its warnings.
        _meatBar.Tag = string.Join("\n", parts);
        _meatText.Text = (string)_meatBar.Tag;
        // The label wraps at the grid width minus 260 pixels, but never narrower than 300.
        _meatText.MaximumSize = new Size(Math.Max(300, _items.Width - 260), 0);
        if (_meatSplitButton != null)
        {
            _meatSplitButton.Visible = _meatMode;
        }

        if (_meatKeepButton != null)
        {
            _meatKeepButton.Visible = _docKind is "grade_cert" or "ledger_page" or "other";
        }

        // For ledger_page and other documents the bar stays visible even with no text, so the keep
        // button can be reached.
        _meatBar.Visible = parts.Count > 0 || _docKind is "ledger_page" or "other";
    }

    /// <summary>이력 칸 배색: 맞음=배경 없음, 형식 틀림=빨간 배경+진한 빨강 글자, 빈 칸=빨간 배경.
    /// 색으로만 구분하지 않고 툴팁 문구로도 알린다.</summary>
    private void PaintMeatCells(DataGridViewRow row)
    {
        if (row.IsNewRow || !_items.Columns.Contains(MeatTraceColumn))
        {
            return;
        }

        // Rows that are not checked get any earlier colours and tooltip cleared. These are all
        // rows outside meat mode, rows tagged true, unnamed rows and charge rows.
        if (!_meatMode || row.Tag is true || Str(row, "Name").Length == 0 || ReceiptCharges.IsChargeName(Str(row, "Name")))
        {
            DataGridViewCell residual = row.Cells[MeatTraceColumn];
            residual.Style.BackColor = Color.Empty;
            residual.Style.ForeColor = Color.Empty;
            residual.ToolTipText = "";
            return;
        }

        DataGridViewCell cell = row.Cells[MeatTraceColumn];
        MeatScan.TraceState state = MeatScan.Trace(Str(row, MeatTraceColumn));
        cell.Style.BackColor = state == MeatScan.TraceState.Ok ? Color.Empty : MeatBadTrace;
        cell.Style.ForeColor = state == MeatScan.TraceState.Bad ? UiTheme.Danger : Color.Empty;
        cell.ToolTipText = state switch
        {
            MeatScan.TraceState.Empty => "이력번호가 비었습니다 — 사진·포장 라벨의 번호를 입력하세요.",
            MeatScan.TraceState.Bad => "형식이 맞지 않습니다(숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리). 띄어쓰기·I/1·O/0을 사진과 대조하세요.",
            _ => "형식 확인 ✔ (실제 번호인지는 이력제 사이트에서 확인)",
        };
    }

    // ── 등급판정·도축검사 증명서(grade_cert) ── 매입 문서가 아니라 증빙 서류다.

    /// <returns>증명서면 true(호출부가 매입 저장을 멈춘다).</returns>
    private bool BlockGradeCert()
    {
        // Returns false for every document kind except grade_cert, so callers continue saving.
        if (_docKind != "grade_cert")
        {
            return false;
        }

        // The status line is shown even when the dialog is suppressed for tests.
        if (!SuppressMessagesForTest)
        {
            MessageBox.Show(this,
                "이 사진은 등급판정·도축검사 증명서로 보입니다. 금액이 없는 증빙이라 매입으로 저장하지 않습니다.\n" +
                "[🗂 서류함에 보관]을 눌러 보관하세요.", "매입 아님");
        }

        ShowStatus("📄 증명서는 매입으로 저장하지 않습니다 — [🗂 서류함에 보관]을 누르세요", UiTheme.WarningDark);
        return true;
    }

    /// <summary>매입 저장 직후 축산물 줄을 이력번호 원장에 등록하고 결과 문구를 돌려준다(원본 서류 보관·확인 필요 건수 포함).</summary>
    private string RegisterMeatAfterSave(long txId, string partnerName, List<(DataGridViewRow Row, int LineNo)> rows)
    {
        // Registers nothing and returns an empty string outside meat mode or when no rows are
        // given.
        if (!_meatMode || rows.Count == 0)
        {
            return "";
        }

        // Rows can come from merged scans as well as the current one, so both are searched for the
        // source image.
        List<AutoScanItem> scans = _merged.Concat(_current is not null ? [_current] : Array.Empty<AutoScanItem>()).ToList();
        List<MeatScan.SaveLine> lines = rows.Select(x =>
        {
            DataGridViewRow row = x.Row;
            long rowScan = ScanIdOf(row);
            // Each line takes the image of the scan that produced its row, ignoring text-only
            // scans. A path that cannot be resolved is kept as stored.
            string path = scans.FirstOrDefault(s => s.Id == rowScan && !IsTextPath(s.ImagePath))?.ImagePath ?? "";
            path = path.Length > 0 ? ResolveScanPath(path) ?? path : "";
            decimal kg = UiHelpers.DecimalFrom(row.Cells[MeatKgColumn].Value);
            decimal weightFromQty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            // The kg column wins when positive. Otherwise the quantity counts as weight only when
            // the unit is kg: kg 0, unit kg, qty 12.5 gives 12.5, while unit box gives null.
            decimal? kgLike = kg > 0 ? kg : ScanChecks.SameUnit(Str(row, "Unit"), "kg") && weightFromQty > 0 ? weightFromQty : null;
            decimal boxes = UiHelpers.DecimalFrom(row.Cells[MeatBoxesColumn].Value);
            int page = (int)UiHelpers.DecimalFrom(row.Cells[SrcPageColumn].Value);
            // A preprocessed file that maps back to an original PDF is replaced by that PDF and
            // its page number.
            if (PcScanDocument.OriginalOf(path) is var original && original != null) { path = original.Value.pdf; page = original.Value.page; }
            return new MeatScan.SaveLine(x.LineNo, Str(row, "Name"), Str(row, MeatTraceColumn), kgLike, boxes > 0 ? boxes : null,
                Str(row, MeatPartColumn), Str(row, MeatSpeciesColumn), Str(row, MeatGradeColumn), Str(row, MeatColdColumn),
                path, MeatScan.SourcePage(path, page));
        }).ToList();

        // 보관할 원본 경로: 지금 사진을 맨 앞에 두고, 전처리된 파일은 원본 경로로 바꾼다
        List<string> paths = (_current is not null ? scans.Where(s => s.Id != _current.Id).Prepend(_current) : scans).Select(s => s.ImagePath)
            .Where(p => !IsTextPath(p)).Select(p => ResolveScanPath(p) ?? p).Select(p => PcScanDocument.OriginalOf(p)?.pdf ?? p).ToList();
        // Any failure here is caught and turned into a message, because the purchase itself has
        // already been saved.
        try
        {
            MeatScan.SaveResult result = MeatScan.RegisterAfterPurchase(_db, txId, _date.Value.Date, partnerName, lines, paths);
            LastMeatResultForTest = result;
            string text = $"🥩 이력번호 로트 {result.Lots}건 등록";
            if (result.Checks > 0)
            {
                text += $" · 확인 필요 {result.Checks}건(축산물 관리 > 오늘 할 일)";
            }

            if (result.DocId > 0)
            {
                text += " · 원본 서류함 보관";
            }

            // Only the first registration error is appended to the summary.
            return text + (result.Errors.Count > 0 ? " · ⚠ " + result.Errors[0] : "");
        }
        catch (Exception ex)
        {
            return "⚠ 이력번호 원장 연결 실패(매입은 저장됨): " + ex.Message;
        }
    }

    private void SetupFoldCharges()
    {
        // The checkbox starts from the stored setting, and every change is written back as "1" or
        // "0".
        _foldCharges.Checked = FoldCharges;
        _foldCharges.CheckedChanged += (_, _) =>
        {
            _db.SaveSetting(FoldSettingKey, _foldCharges.Checked ? "1" : "0");
            // The selected scan is reloaded with the new setting only while _editCount is zero and
            // a scan node is selected.
            if (_current != null && _editCount == 0 && _tree.SelectedNode?.Tag is AutoScanItem)
            {
                OnTreeSelect(_tree.SelectedNode);
            }
        };
        new HelpTip().SetToolTip(_foldCharges,
            "켜면 명세서 줄의 '합계' 칸(공급가+부가세+보증금)을 그 품목 금액으로 넣고 부가세·공병보증금 행을 따로 붙이지 않습니다.\n" +
            "줄 부가세는 명세서에 적힌 그대로 저장합니다. 합계 칸이 없는 명세서는 예전처럼 따로 붙입니다.");
    }
}
