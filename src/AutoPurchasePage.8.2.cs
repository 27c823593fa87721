using System.Diagnostics;
using System.Globalization;
using System.Collections.Concurrent;
using System.Linq;

namespace JalvaTec;
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    private void AfterHhtSaved(AutoScanItem scan, long txId)
    {
        // 받은 묶음을 '저장됨'으로 표시
        HhtBatchRow? batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(scan));
        if (batch == null)
        {
            return;
        }

        _db.MarkHhtBatchSaved(batch.Id, txId);

        // 저장된 줄 중 PDA 판매가가 지금 품목 판매가와 다른 품목을 모은다
        List<HhtLine> lines = HhtBatches.LinesOf(batch);
        Dictionary<long, Product> products = _db.GetProducts("").ToDictionary(p => p.Id);
        Dictionary<long, (Product Product, decimal Cost)> changed = [];
        foreach (DataGridViewRow entry in _items.Rows)
        {
            if (entry.IsNewRow || entry.Tag is true || ScanIdOf(entry) != scan.Id || UiHelpers.DecimalFrom(entry.Cells["Qty"].Value) <= 0)
            {
                continue;
            }

            string barcode = Str(entry, "Barcode");
            string raw = Str(entry, "Raw");
            HhtLine? line = lines.FirstOrDefault(l => barcode.Length > 0 && (l.MatchedBarcode == barcode || l.Barcode == barcode))
                ?? lines.FirstOrDefault(l => l.Name == raw);
            if (line?.SalePrice is not { } pdaPrice || pdaPrice <= 0)
            {
                continue;
            }

            long pid = PidOf(entry) > 0 ? PidOf(entry) : barcode.Length >= 8 ? _db.FindProductIdByBarcode(barcode) : 0;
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

        string preview = string.Join("\n", changed.Values.Take(10).Select(c => $" - {c.Product.Name}{(c.Product.Spec.Length > 0 ? " (" + c.Product.Spec + ")" : "")}: {UiHelpers.Money(c.Product.DefaultSalePrice)}원 → {UiHelpers.Money(c.Cost)}원"));
        string question = $"PDA에서 넣은 판매가가 지금 판매가와 다른 품목이 {changed.Count}개 있습니다.\n\n{preview}{(changed.Count > 10 ? $"\n - 외 {changed.Count - 10}개" : "")}\n\n품목 관리의 판매가를 PDA 값으로 바꿀까요?";
        LastHhtSalePriceQuestionForTest = question;
        bool change = HhtSalePriceAnswerForTest is { } answer ? answer(question) : Confirm("PDA 판매가", question);
        if (!change)
        {
            return;
        }

        foreach ((Product product, decimal cost) in changed.Values)
        {
            _db.SaveProduct(product with { DefaultSalePrice = cost }, "PDA 판매가", $"PDA 묶음 #{batch.Id}");
        }
    }

    // ---------------------------------------------------------- 축산물 모드(제품별 명세서 사진)

    private void AddMeatColumns()
    {
        // 맨 뒤(수량·금액 오른쪽)에 붙인다
        AddColumn(MeatBoxesColumn, "", 46);
        AddColumn(MeatKgColumn, "", 62);
        AddColumn(MeatTraceColumn, "이력번호", GridWidthStandard.Base(GridWidthStandard.Kind.Trace));
        AddColumn(MeatPartColumn, "", 64);
        AddColumn(MeatSpeciesColumn, "", 1);
        AddColumn(MeatGradeColumn, "", 1);
        AddColumn(MeatColdColumn, "", 1);

        _items.Columns[MeatKgColumn].DefaultCellStyle.Format = "#,##0.##";
        _items.Columns[MeatKgColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.Columns[MeatBoxesColumn].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.Columns[MeatTraceColumn].ToolTipText =
            "이력번호(묶음번호) — 숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리. " +
            "빨간 칸은 사진과 대조해 수정하세요(프로그램이 글자를 고치지 않습니다).";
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
        _meatBar.Controls.AddRange([_meatText, _meatSplitButton, _meatKeepButton]);
        return _meatBar;
    }

    private void FillMeatCells(DataGridViewRow row, GeminiScanLine line, long productId)
    {
        row.Cells[MeatTraceColumn].Value = (line.TraceNo ?? "").Trim();
        row.Cells[MeatKgColumn].Value = line.Kg;
        row.Cells[MeatBoxesColumn].Value = line.Boxes;
        string part = (line.Part ?? "").Trim();
        if (part.Length == 0 && (line.Kg is > 0 || (line.TraceNo ?? "").Trim().Length > 0))
        {
            // 부위 칸이 비었고 kg이나 이력번호가 있는 줄은 부위를 제안받아 채운다
            part = MeatScan.SuggestPart(_db, productId, line.Name);
        }

        row.Cells[MeatPartColumn].Value = part;
        row.Cells[MeatSpeciesColumn].Value = (line.Species ?? "").Trim();
        row.Cells[MeatGradeColumn].Value = (line.Grade ?? "").Trim();
        row.Cells[MeatColdColumn].Value = (line.ChilledFrozen ?? "").Trim();
    }

    private void SetMeatMode(GeminiScanResult? result)
    {
        _docKind = MeatScan.NormalizeKind(result?.DocKind);
        _meatMode = MeatScan.IsMeatDoc(result);
        foreach (string column in MeatVisibleColumns)
        {
            DataGridViewColumn col = _items.Columns[column];
            GridColumnStore.SetColumnVisible(_items, col, _meatMode, col.Width);
        }

        foreach (DataGridViewRow row in _items.Rows)
        {
            PaintMeatCells(row);
        }

        // 안내·분할 버튼·판독 경고를 한 막대에 띄운다
        UpdateMeatBar(result);
    }

    private void ResetMeatMode()
    {
        _printedPages.Clear();
        SetMeatMode(null);
    }

    /// <summary>축산물 안내 막대를 갱신한다: 증명서 안내, 이력번호 칸 점검 결과, 판독 경고(결과가 없으면 앞서 띄운 경고를 유지한다).</summary>
    private void UpdateMeatBar(GeminiScanResult? result = null)
    {
        List<string> parts = [];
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
            if (bad + empty > 0)
            {
                text += $"\n   빨간 이력번호 칸 {bad + empty}줄(형식 틀림 {bad} · 빈 칸 {empty}) — 사진과 대조해 수정하세요. 그대로 저장하면 '이력번호 확인 필요'로 남습니다.";
            }
            parts.Add(text);
        }

        if (result != null)
        {
            parts.AddRange(MeatScan.Warnings(result, _db).Where(w => !w.StartsWith("이력번호", StringComparison.Ordinal) && !w.StartsWith("등급판정", StringComparison.Ordinal)).Select(w => "   ⚠ " + w));
        }
        else if (_meatBar.Tag is string kept)
        {
            parts.AddRange(kept.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(x => x.StartsWith("   ⚠", StringComparison.Ordinal)));
        }

        _meatBar.Tag = string.Join("\n", parts);
        _meatText.Text = (string)_meatBar.Tag;
        _meatText.MaximumSize = new Size(Math.Max(300, _items.Width - 260), 0);
        if (_meatSplitButton != null)
        {
            _meatSplitButton.Visible = _meatMode;
        }

        if (_meatKeepButton != null)
        {
            _meatKeepButton.Visible = _docKind is "grade_cert" or "ledger_page" or "other";
        }

        _meatBar.Visible = parts.Count > 0 || _docKind is "ledger_page" or "other";
    }

    private IEnumerable<DataGridViewRow> MeatRows() =>
        _items.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0 && !ReceiptCharges.IsChargeName(Str(r, "Name")));

    /// <summary>이력 칸 배색: 맞음=배경 없음, 형식 틀림=빨간 배경+진한 빨강 글자, 빈 칸=빨간 배경.
    /// 색으로만 구분하지 않고 툴팁 문구로도 알린다.</summary>
    private void PaintMeatCells(DataGridViewRow row)
    {
        if (row.IsNewRow || !_items.Columns.Contains(MeatTraceColumn))
        {
            return;
        }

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
        if (_docKind != "grade_cert")
        {
            return false;
        }

        if (!SuppressMessagesForTest)
        {
            MessageBox.Show(this,
                "이 사진은 등급판정·도축검사 증명서로 보입니다. 금액이 없는 증빙이라 매입으로 저장하지 않습니다.\n" +
                "[🗂 서류함에 보관]을 눌러 보관하세요.", "매입 아님");
        }

        ShowStatus("📄 증명서는 매입으로 저장하지 않습니다 — [🗂 서류함에 보관]을 누르세요", UiTheme.WarningDark);
        return true;
    }

    /// <summary>증명서·거래 장부·기타 서류 사진을 매입 전표 없이 서류함에 문서로 보관한다.</summary>
    private void KeepScanAsDocument()
    {
        string? path = ResolveScanPath(_current);
        if (_current is null || path is null)
        {
            throw new InvalidOperationException("보관할 사진이 없습니다.");
        }

        string kindName = _docKind switch { "grade_cert" => "등급판정·도축검사 증명서", "ledger_page" => "거래 장부(손글씨)", _ => "기타 서류" };
        string partner = (_partner.Text.Trim().Length > 0 ? _partner.Text.Trim() + " " : "") + kindName;
        long id = _db.FindOrAddMeatDocument(path, kindName, partner, _date.Value.Date, "사진 검수에서 보관");
        _db.SaveAutoScanItem(_current with { Status = "저장완료", Memo = (_current.Memo + " · 서류함 보관").Trim(' ', '·') });
        _db.MarkTelegramInboxProcessed(Path.GetFileName(_current.ImagePath), $"서류함 보관 ({DateTime.Now:MM-dd HH:mm})");
        _current = null;
        _currentResult = null;
        _items.Rows.Clear();
        _humanCells.Clear();
        ResetMeatMode();
        UpdateTotal();
        RefreshTree();
        UnsavedEntry.MarkSaved(this);
        ShowStatus($"🗂 서류함에 보관했습니다 ({kindName} #{id}) — 축산물 관리 > 서류함에서 볼 수 있습니다", UiTheme.Success);
    }

    /// <summary>선택한 행을 둘로 나눈다: 선택 행에 적힌 kg(또는 수량)에서 입력한 분량을 새 줄로 옮기고 kg·수량·금액을 비례 배분한다.</summary>
    private void SplitMeatRow()
    {
        DataGridViewRow? row = _items.CurrentRow;
        if (row is null || row.IsNewRow || Str(row, "Name").Length == 0)
        {
            throw new InvalidOperationException("나눌 행을 먼저 선택하세요.");
        }

        decimal kg = UiHelpers.DecimalFrom(row.Cells[MeatKgColumn].Value);
        decimal baseQty = kg > 0 ? kg : UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        using MeatFieldsDialog dialog = new($"행 나누기 — {Str(row, "Name")} ({(kg > 0 ? $"{kg:0.##}kg" : $"수량 {baseQty:0.##}")})",
            [kg > 0 ? "새 줄로 옮길 kg" : "새 줄로 옮길 수량", "새 줄 이력번호"], [Math.Round(baseQty / 2, 2).ToString(CultureInfo.InvariantCulture), ""]);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (!decimal.TryParse(dialog.Values[0], NumberStyles.Number, CultureInfo.CurrentCulture, out decimal move))
        {
            throw new ArgumentException("숫자를 입력하세요.");
        }

        SplitMeatRowCore(row, move, dialog.Values[1]);
    }

    /// <summary>행 나누기 본체: kg 칸이 있으면 kg 기준, 없으면 수량 기준으로 move만큼 새 줄로 옮긴다. 원래 줄의 수량·금액은 그만큼 줄어 합계는 그대로다.</summary>
    private DataGridViewRow SplitMeatRowCore(DataGridViewRow row, decimal move, string trace)
    {
        decimal kg = UiHelpers.DecimalFrom(row.Cells[MeatKgColumn].Value);
        decimal original = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        decimal total = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
        decimal baseQty = kg > 0 ? kg : original;
        if (move <= 0 || move >= baseQty)
        {
            throw new ArgumentException("옮길 양은 0보다 크고 지금 양보다 작아야 합니다.");
        }

        decimal ratio = move / baseQty;
        bool qtyIsKg = ScanChecks.SameUnit(Str(row, "Unit"), "kg");
        decimal newQty = kg > 0 ? qtyIsKg ? move : Math.Round(original * ratio, 3) : move;
        decimal newAmount = Math.Round(total * ratio, 0, MidpointRounding.AwayFromZero);

        _items.Rows.Insert(row.Index + 1, 1);
        DataGridViewRow split = _items.Rows[row.Index + 1];
        foreach (DataGridViewColumn column in _items.Columns)
        {
            if (column is DataGridViewTextBoxColumn)
            {
                split.Cells[column.Index].Value = row.Cells[column.Index].Value;
            }
        }

        split.Cells["Qty"].Value = newQty;
        split.Cells["Amount"].Value = newAmount;
        split.Cells[MeatKgColumn].Value = kg > 0 ? move : null;
        split.Cells[MeatBoxesColumn].Value = null;
        split.Cells[MeatTraceColumn].Value = (trace ?? "").Trim();
        row.Cells["Qty"].Value = original - newQty;
        row.Cells["Amount"].Value = total - newAmount;
        if (kg > 0)
        {
            row.Cells[MeatKgColumn].Value = kg - move;
        }

        foreach ((DataGridViewRow changed, string column) in new[] { (row, "Qty"), (row, "Amount"), (split, "Qty"), (split, "Amount"), (split, MeatTraceColumn) })
        {
            MarkHuman(changed, column);
        }

        RenumberItems();
        RecolorRow(row);
        RecolorRow(split);
        UpdateTotal();
        UpdateMeatBar();
        return split;
    }

    /// <summary>매입 저장 직후 축산물 줄을 이력번호 원장에 등록하고 결과 문구를 돌려준다(원본 서류 보관·확인 필요 건수 포함).</summary>
    private string RegisterMeatAfterSave(long txId, string partnerName, List<(DataGridViewRow Row, int LineNo)> rows)
    {
        if (!_meatMode || rows.Count == 0)
        {
            return "";
        }

        List<AutoScanItem> scans = _merged.Concat(_current is not null ? [_current] : Array.Empty<AutoScanItem>()).ToList();
        List<MeatScan.SaveLine> lines = rows.Select(x =>
        {
            DataGridViewRow row = x.Row;
            long rowScan = ScanIdOf(row);
            string path = scans.FirstOrDefault(s => s.Id == rowScan && !IsTextPath(s.ImagePath))?.ImagePath ?? "";
            path = path.Length > 0 ? ResolveScanPath(path) ?? path : "";
            decimal kg = UiHelpers.DecimalFrom(row.Cells[MeatKgColumn].Value);
            decimal weightFromQty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            decimal? kgLike = kg > 0 ? kg : ScanChecks.SameUnit(Str(row, "Unit"), "kg") && weightFromQty > 0 ? weightFromQty : null;
            decimal boxes = UiHelpers.DecimalFrom(row.Cells[MeatBoxesColumn].Value);
            int page = (int)UiHelpers.DecimalFrom(row.Cells[SrcPageColumn].Value);
            if (PcScanDocument.OriginalOf(path) is var original && original != null) { path = original.Value.OriginalPath; page = original.Value.OriginalPage; }
            return new MeatScan.SaveLine(x.LineNo, Str(row, "Name"), Str(row, MeatTraceColumn), kgLike, boxes > 0 ? boxes : null,
                Str(row, MeatPartColumn), Str(row, MeatSpeciesColumn), Str(row, MeatGradeColumn), Str(row, MeatColdColumn),
                path, MeatScan.SourcePage(path, page));
        }).ToList();

        // 보관할 원본 경로: 지금 사진을 맨 앞에 두고, 전처리된 파일은 원본 경로로 바꾼다
        List<string> paths = (_current is not null ? scans.Where(s => s.Id != _current.Id).Prepend(_current) : scans).Select(s => s.ImagePath)
            .Where(p => !IsTextPath(p)).Select(p => ResolveScanPath(p) ?? p).Select(p => PcScanDocument.OriginalOf(p)?.OriginalPath ?? p).ToList();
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

            return text + (result.Errors.Count > 0 ? " · ⚠ " + result.Errors[0] : "");
        }
        catch (Exception ex)
        {
            return "⚠ 이력번호 원장 연결 실패(매입은 저장됨): " + ex.Message;
        }
    }

    /// <summary>텍스트로 받은 명세서(.txt) 경로인지 — 사진이 아니므로 원본 서류 경로에서 뺀다.</summary>
    private static bool IsTextPath(string path) => path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

    internal bool MeatModeForTest => _meatMode;

    internal bool MeatColumnsVisibleForTest => MeatVisibleColumns.All(c => _items.Columns[c].Visible);

    internal string MeatBarTextForTest => _meatBar.Visible ? _meatText.Text : "";

    internal Color MeatTraceBackForTest(int row) => _items.Rows[row].Cells[MeatTraceColumn].Style.BackColor;

    internal void SplitMeatRowForTest(int row, decimal move, string trace) => SplitMeatRowCore(_items.Rows[row], move, trace);

    internal void KeepScanAsDocumentForTest() => KeepScanAsDocument();

    internal void SetMeatCellForTest(int row, string column, object? value)
    {
        _items.Rows[row].Cells[column].Value = value;
        PaintMeatCells(_items.Rows[row]);
    }

    private bool FoldCharges => _db.GetSetting(FoldSettingKey, "0") == "1";

    private void SetupFoldCharges()
    {
        _foldCharges.Checked = FoldCharges;
        _foldCharges.CheckedChanged += (_, _) =>
        {
            _db.SaveSetting(FoldSettingKey, _foldCharges.Checked ? "1" : "0");
            if (_current != null && _editCount == 0 && _tree.SelectedNode?.Tag is AutoScanItem)
            {
                OnTreeSelect(_tree.SelectedNode);
            }
        };
        new HelpTip().SetToolTip(_foldCharges,
            "켜면 명세서 줄의 '합계' 칸(공급가+부가세+보증금)을 그 품목 금액으로 넣고 부가세·공병보증금 행을 따로 붙이지 않습니다.\n" +
            "줄 부가세는 명세서에 적힌 그대로 저장합니다. 합계 칸이 없는 명세서는 예전처럼 따로 붙입니다.");
    }

    private long PackPartnerId => _selectedSupplierId > 0 ? _selectedSupplierId : _currentPartnerId;
}
