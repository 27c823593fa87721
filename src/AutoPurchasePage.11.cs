/*
 * Handles the ways staff bring material into the purchase review screen, and rewrites box counts
 * in the item grid. Ctrl+V, the paste buttons and drag-and-drop check clipboard or dropped data in
 * a fixed order. An editing text control keeps the key. A shared slip link is imported into the
 * review queue. Picture or file data becomes a scan batch, and any other text is spread across
 * grid cells, each reported to OnCellEdited with its previous value. Outcomes and failures all go
 * to the one progress label instead of dialogs.
 */
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    // 수량 칸의 "×배수" 입력이나 입수 배수의 수량을 박스 수량으로 풀어 쓰고, 금액은 명세서 그대로 둡니다.
    private bool TryPackEdit(DataGridViewRow row, object? before)
    {
        // Lines whose name counts as a charge are never converted.
        if (ReceiptCharges.IsChargeName(Str(row, "Name")))
        {
            return false;
        }
        var text = Convert.ToString(row.Cells["Qty"].Value) ?? "";
        var pack = PackOf(row);
        var amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
        decimal qty, times;
        var remember = true;
        if (PurchasePack.TimesOf(text) is { } factor)
        {
            // With a factor, the base is the pack size when one is known, otherwise the quantity
            // before this edit. For example, pack 12 with a factor of 3 gives 36, and no pack with
            // a previous 5 and a factor of 2 gives 10.
            qty = pack is { } direct ? direct.PackQty : UiHelpers.DecimalFrom(before);
            // Without a usable base, the typed text is replaced by the previous number, and true
            // is returned because the cell was rewritten.
            if (qty <= 0)
            {
                row.Cells["Qty"].Value = UiHelpers.DecimalFrom(before);
                return true;
            }
            // A missing amount is taken from the quantity before multiplying, times the current
            // unit price. The total then stays what the slip billed, and only the unit price is
            // recomputed against the larger quantity.
            if (amount <= 0)
            {
                amount = PurchaseMath.LineAmount(qty, UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value));
            }
            qty *= factor;
            times = factor;
        }
        else if (pack is { } founded)
        {
            qty = UiHelpers.DecimalFrom(text);
            // A plain quantity is accepted only as a positive whole multiple of the pack size.
            // Pack 10 with 30 gives 3 packs, and 25 is rejected.
            if (qty <= 0 || qty % founded.PackQty != 0)
            {
                return false;
            }
            times = qty / founded.PackQty;
            var stored = PurchasePack.Remembered(_db, PackPartnerId, PidOf(row));
            // The pack count must agree with one of three sources: the pack's Away value, the
            // count read from the Spec text, or the count stored for this supplier and product.
            var matched = times == founded.Away || times == PurchasePack.FromSpec(Str(row, "Spec")) || times == stored;
            // One pack counts only when the pack carries a note, and two or more count only when a
            // source agrees. An ordinary quantity that merely happens to be a multiple is
            // therefore not rewritten.
            if (!(times == 1 && founded.Note.Length > 0) && !(times >= 2 && matched))
            {
                return false;
            }
            // In this branch, offering to remember the count follows the pack's own flag. A typed
            // factor always offers it.
            remember = founded.Remember;
        }
        else
        {
            return false;
        }
        row.Cells["Qty"].Value = qty;
        // Only a positive amount drives a new unit price, so a line whose amount is still zero
        // keeps its unit price.
        if (amount > 0)
        {
            row.Cells["Amount"].Value = amount;
            row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(qty, amount);
        }
        if (pack is { } f)
        {
            // The summary is built only for two or more packs. Invariant formatting keeps "." as
            // the separator and drops trailing zeros up to two decimals, e.g. "박스 12 × 3 = 36".
            var box = times > 1
                ? string.Create(CultureInfo.InvariantCulture, $"박스 {f.PackQty:0.##} × {times:0.##} = {qty:0.##}")
                  + (remember ? string.Create(CultureInfo.InvariantCulture, $" · 저장하면 이 매입처에 입수 {times:0.##} 기억") : "") + " · 금액은 명세서 그대로"
                : "";
            // A "b" marker is added when the pack has Remember set, and an ",L" marker with the
            // count when this edit offers remembering. Both are passed to PackCell along with the
            // box size, Away and the summary.
            var geometry = (f.Remember ? "b" : "") + (remember ? string.Create(CultureInfo.InvariantCulture, $",L{times}") : "");
            row.Cells[PackColumn].Value = PackCell(f.PackQty, f.Away, box, geometry);
        }
        return true;
    }

    /// <summary>
    /// Adds the pack note to the quantity cell's tooltip, on a new line after any existing text.
    /// Rows without a note are left untouched.
    /// </summary>
    private void PaintPackCell(DataGridViewRow row)
    {
        if (PackOf(row) is not { Note.Length: > 0 } pack)
        {
            return;
        }
        // 입수 안내는 수량 칸의 도움말에 덧붙입니다.
        var cell = row.Cells["Qty"];
        cell.ToolTipText = cell.ToolTipText.Length == 0 ? pack.Note : cell.ToolTipText + "\n" + pack.Note;
    }

    /// <summary>
    /// Returns an empty string when the row has no pack info.
    /// </summary>
    internal string PackNoteForTest(int rowIndex) => PackOf(_items.Rows[rowIndex])?.Note ?? "";

    internal void SetFoldChargesForTest(bool on) => _foldCharges.Checked = on;

    /// <summary>
    /// Each read creates the folder if it is missing, so callers can write into it straight away. A
    /// test override replaces the default folder under the receipt directory.
    /// </summary>
    private static string PasteDir
    {
        get
        {
            var dir = PasteDirOverrideForTest ?? Path.Combine(AppPaths.ReceiptDir, "붙여넣기");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private Control[] CreatePasteImageControls()
    {
        var paste = UiHelpers.SoftButton("📋 사진 붙여넣기");
        paste.Name = "PasteScanButton";
        paste.Margin = new Padding(6, 1, 0, 0);
        AiUsagePolicy.Tip(paste,
            "복사한 영수증 사진(화면 캡처·카톡 사진 복사)이나 탐색기에서 복사한 PDF·사진 파일을 목록에 넣습니다"
            + "(스캔 전, 무료).\n단축키 Ctrl+V · 파일을 이 화면에 끌어다 놓아도 됩니다."
            + " AI스캔을 시작할 때 사용량이 차감됩니다.");
        // The button stays disabled for the whole await, so a second click can't start an
        // overlapping import. A slip link on the clipboard is tried first, and pictures or files
        // only after that.
        paste.Click += async (_, _) =>
        {
            paste.Enabled = false;
            try
            {
                if (await TryImportSlipAsync(SafeClipboard()))
                {
                    return;
                }
                if (!await PasteScanAsync(SafeClipboard(), true))
                {
                    Notice("클립보드에 사진이나 PDF·사진 파일이 없습니다 — 영수증 사진을 복사(Ctrl+C)한 뒤 다시 눌러 주세요.", UiTheme.Warning);
                }
            }
            catch (Exception ex)
            {
                Notice("붙여넣은 사진을 넣지 못했습니다: " + ex.Message, UiTheme.Warning);
            }
            finally
            {
                paste.Enabled = true;
            }
        };
        var hint = new StandardIconLabel
        {
            Text = "Ctrl+V로 붙여넣기",
            AutoSize = true,
            Padding = new Padding(4, 9, 0, 0),
            Font = new Font("맑은 고딕", 8.5f),
            ForeColor = UiTheme.TextFaint,
            Name = "PasteScanHint",
        };

        // 명세표 링크 붙여넣기(#68) — 다른 매장이 보낸 링크를 검수함으로 옮깁니다(사진 없이, AI 사용량 없음).
        var slip = UiHelpers.SoftButton("🧾 명세표 링크");
        slip.Name = "PasteSlipButton";
        slip.Margin = new Padding(6, 1, 0, 0);
        AiUsagePolicy.Tip(slip,
            "다른 바로장부 매장이 보낸 명세표 링크(s.slip-share.example/q/v#… 또는 s.slip-share.example/s/…)를 복사한 뒤 누르세요.\n"
            + "품목·수량·단가를 그대로 매입 검수함에 넣습니다 — 사진을 읽지 않아 AI 사용량이 없습니다. Ctrl+V로 붙여도 됩니다.");
        slip.Click += async (_, _) =>
        {
            slip.Enabled = false;
            try
            {
                var data = SafeClipboard();
                if (!await TryImportSlipAsync(data))
                {
                    // 클립보드에서 링크를 찾지 못하면 입력 창으로 한 번 더 여쭤요.
                    var typed = SlipLinkPrompt();
                    // An empty answer, including a closed dialog, ends quietly without a warning.
                    if (typed.Length > 0 && !await TryImportSlipText(typed))
                    {
                        Notice("바로장부 명세표 링크가 아닙니다 — 카톡·문자로 받은 링크를 통째로 복사해 붙여 주세요.", UiTheme.Warning);
                    }
                }
            }
            finally
            {
                slip.Enabled = true;
            }
        };
        return [paste, slip, hint];
    }

    /// <summary>
    /// 명세표 링크가 담긴 클립보드를 가져옵니다(#68) — 사진·AI 사용량 없이 검수함에 넣어요.
    /// 링크가 아닌 내용은 false를 돌려 보통 붙여 넣기로 흘립니다.
    /// </summary>
    internal async Task<bool> TryImportSlipAsync(IDataObject? data)
    {
        string? text = null;
        try
        {
            text = data?.GetDataPresent(DataFormats.UnicodeText) == true ? data.GetData(DataFormats.UnicodeText) as string : null;
        }
        catch (Exception)
        {
            // 읽을 수 없는 클립보드는 링크가 없는 것으로 봅니다.
        }
        return await TryImportSlipText(text);
    }

    /// <summary>
    /// Returns false only when no link is found. Once a link is found it returns true whether or
    /// not the import succeeds, with the outcome on the notice line. A positive scan id means an
    /// item was created, so the tree is reloaded first and the new item can then be selected.
    /// </summary>
    internal async Task<bool> TryImportSlipText(string? text)
    {
        var link = SlipImport.Find(text);
        if (link is null)
        {
            return false;
        }
        Notice("바로장부 명세표를 받아 오는 중…", UiTheme.TextFaint);
        var (ok, message, scanId) = await SlipImport.ImportAsync(_db, link, "PC 붙여넣기");
        Notice(message, ok ? UiTheme.Success : UiTheme.Warning);
        if (scanId > 0)
        {
            RefreshTree();
            SelectTreeItem(scanId);   // 받은 명세표로 바로 옮겨요
        }
        return true;
    }

    /// <summary>질문 창 — 테스트는 대답을 SlipPromptForTest로 갈아 끼웁니다.</summary>
    private string SlipLinkPrompt()
    {
        if (SlipPromptForTest is not null)
        {
            return SlipPromptForTest();
        }
        using var form = new Form
        {
            Text = "명세표 링크 입력", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(520, 150), Font = UiHelpers.BaseFont,
        };
        var label = new Label { Text = "카톡·문자로 받은 바로장부 명세표 링크를 붙여 넣으세요.", AutoSize = true, Location = new Point(16, 16) };
        var box = new TextBox { Location = new Point(16, 46), Width = 488 };
        var ok = UiHelpers.PrimaryButton("입력");
        ok.Location = new Point(404, 92); ok.Size = new Size(100, 36); ok.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.OutlineButton("닫기");
        cancel.Location = new Point(296, 92); cancel.Size = new Size(100, 36); cancel.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange([label, box, ok, cancel]);
        form.AcceptButton = ok; form.CancelButton = cancel;
        return form.ShowDialog(FindForm()) == DialogResult.OK ? box.Text.Trim() : "";
    }

    private void Notice(string text, Color color)
    {
        // All feedback shares this one label, and each call replaces the previous message.
        _progress.Text = text;
        _progress.ForeColor = color;
    }

    // 다른 앱이 잡고 있는 클립보드는 비어 있는 것으로 봅니다.
    private static IDataObject? SafeClipboard()
    {
        try
        {
            return Clipboard.GetDataObject();
        }
        catch (ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// 클립보드·끌어다 놓기에 담긴 파일 중 스캔할 수 있는 확장자(대소문자 무시)의
    /// 실제 파일 경로만 꺼냅니다.
    /// </summary>
    internal static List<string> ScanFilesIn(IDataObject? data)
    {
        if (data?.GetDataPresent(DataFormats.FileDrop) != true || data.GetData(DataFormats.FileDrop) is not string[] all)
        {
            return [];
        }
        return [.. all.Where(f => ScanFileExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()) && File.Exists(f))];
    }

    /// <summary>붙여 넣을 사진이 클립보드에 있는지(명시 클릭은 텍스트가 함께 들어 있어도 허용).</summary>
    internal static bool HasScanImage(IDataObject? data, bool explicitClick)
    {
        if (data is null || !(data.GetDataPresent(DataFormats.Bitmap) || data.GetDataPresent(DataFormats.Dib)))
        {
            return false;
        }
        return explicitClick || (!data.GetDataPresent(DataFormats.UnicodeText) && !data.GetDataPresent(DataFormats.Text));
    }

    internal static Bitmap? ScanImageIn(IDataObject? data, bool explicitClick)
    {
        if (!HasScanImage(data, explicitClick))
        {
            return null;
        }
        try
        {
            // A new Bitmap is copied from the clipboard image, and the caller owns and disposes
            // it.
            return data!.GetData(DataFormats.Bitmap) is Image img ? new Bitmap(img) : null; // 호출자가 Dispose
        }
        catch (Exception)
        {
            return null; // 원격 데스크톱 세션 등 잠긴 클립보드
        }
    }

    /// <summary>글을 고치는 중 — 이 칸에서 사진·표 붙여넣기를 가로채지 않습니다.</summary>
    internal static bool IsTextEditing(Control? focused)
    {
        for (var current = focused; current is not null; current = current.Parent)
        {
            switch (current)
            {
                // 읽기전용 칸은 글을 쓰지 않으니 붙여넣기를 이 화면이 받습니다(#126).
                case TextBoxBase { ReadOnly: false } or UpDownBase:
                case ComboBox { DropDownStyle: not ComboBoxStyle.DropDownList }:
                case DataGridView { IsCurrentCellInEditMode: true }:
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ctrl+V 자체를 처리합니다(#70).
    /// 글을 고치는 중이면 손대지 않고(IsTextEditing), 텍스트가 명세표 링크면
    /// 바로 검수함에 넣고, 사진·PDF 복사면 스캔 묶음으로 들여오고,
    /// 표 안에서는 여러 칸 값을 붙여 넣어 줍니다.
    /// </summary>
    internal bool HandlePasteKey(Control? focused, IDataObject? data)
    {
        if (IsTextEditing(focused))
        {
            return false;
        }
        string? text = null;
        try
        {
            text = data?.GetDataPresent(DataFormats.UnicodeText) == true ? data.GetData(DataFormats.UnicodeText) as string : null;
        }
        catch (Exception)
        {
            // 글을 읽지 못하면 사진·파일 붙여넣기만 살핍니다.
        }
        if (SlipImport.Find(text) is not null)
        {
            // The import is started without awaiting, so the key is reported as handled at once
            // and the result appears on the notice line later.
            TryImportSlipText(text);
            return true;
        }
        if (ScanFilesIn(data).Count == 0 && !HasScanImage(data, explicitClick: false))
        {
            return text is { Length: > 0 } && IsInside(focused, _items) && PasteIntoCells(text) > 0;
        }
        // The scan import is likewise started and the key handled at once. Its wrapper reports any
        // failure.
        PasteScanGuardedAsync(data);
        return true;
    }

    private static bool IsInside(Control? focused, Control target)
    {
        for (var current = focused; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, target))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 표 붙여넣기 — 현재 칸부터 덮어씌움 규칙(Excel/Sheets 표준), 읽기전용 칸과 No·Raw·Code 열은 건너뜁니다
    /// (새 행을 늘리지 않아요, 끝의 줄바꿈은 버림).
    /// 칸이 하나뿐인 조각은 선택한 칸 전체에 같은 값을 넣고, 행 전체를 고른 때는 현재 열에만 넣어요.
    /// </summary>
    internal int PasteIntoCells(string text)
    {
        if (_items.ReadOnly || _items.CurrentCell is null)
        {
            return 0;
        }

        // Line endings are normalized and trailing newlines trimmed, so "a\tb\r\n" copied from a
        // spreadsheet becomes one row of two cells, not two rows.
        var rowsData = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .TrimEnd('\n').Split('\n').Select(l => l.Split('\t')).ToArray();
        List<(DataGridViewCell cell, string value)> targets = [];
        if (rowsData.Length == 1 && rowsData[0].Length == 1)
        {
            var value = rowsData[0][0].Trim();
            var column = _items.CurrentCell.ColumnIndex;
            var selected = _items.SelectedCells.Cast<DataGridViewCell>().ToList();
            // Whole rows are recognized when distinct selected rows times visible columns is no
            // more than the selected count. For example, 2 rows × 8 columns = 16 with 16 cells
            // selected counts as full rows, so the value lands in 2 cells of the current column.
            List<DataGridViewCell> cells = selected.Count == 0
                ? [_items.CurrentCell]
                : selected.Select(c => c.RowIndex).Distinct().Count() * Math.Max(1, _items.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible)) <= selected.Count
                    ? [.. selected.Select(c => c.RowIndex).Distinct().Select(r => _items.Rows[r].Cells[column])]
                    : selected;
            foreach (var cell in cells)
            {
                targets.Add((cell, value));
            }
        }
        else
        {
            // Blocks follow the on-screen order of visible columns, starting at the current cell.
            // They are clipped at the last row and last visible column instead of adding rows.
            var columns = _items.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
            var colAt = columns.IndexOf(_items.CurrentCell.OwningColumn!);
            for (var r = _items.CurrentCell.RowIndex;
                 r < _items.Rows.Count && r - _items.CurrentCell.RowIndex < rowsData.Length; r++)
            {
                for (var c = 0; c < rowsData[r - _items.CurrentCell.RowIndex].Length && colAt + c < columns.Count; c++)
                {
                    targets.Add((_items.Rows[r].Cells[columns[colAt + c].Index],
                        rowsData[r - _items.CurrentCell.RowIndex][c].Trim()));
                }
            }
        }

        var filled = 0;
        // Cells are written top to bottom, left to right. Locked cells are skipped but keep their
        // place in the block, so later values don't shift left.
        foreach (var (cell, value) in targets.OrderBy(t => t.cell.RowIndex).ThenBy(t => t.cell.ColumnIndex))
        {
            bool locked = cell.ReadOnly || !cell.Visible || cell.OwningRow.IsNewRow
                || cell.OwningColumn.Name is "No" or "Raw" or "Code";
            if (!locked)
            {
                var before = cell.Value;
                cell.Value = value;
                OnCellEdited(cell.RowIndex, cell.ColumnIndex, !SameCellValue(before, value), before);
                filled++;
            }
        }
        if (filled > 0)
        {
            _items.Invalidate();
        }
        return filled;
    }

    /// <summary>Ctrl+V로 받은 사진·파일을 넣고, 실패하면 알림 줄에 보여요.</summary>
    private async Task PasteScanGuardedAsync(IDataObject? data)
    {
        try { await PasteScanAsync(data, false); }
        catch (Exception ex) { Notice("붙여넣은 사진을 넣지 못했습니다: " + ex.Message, UiTheme.Warning); }
    }

    /// <summary>
    /// 붙여 넣은 스캔 입력(파일 묶음 또는 사진)을 묶음에 넣고 엽니다.
    /// 파일은 스캔용으로 준비해 넣고, 사진은 PNG로 저장합니다. 배치명·촬영모드를 그대로 적용합니다.
    /// </summary>
    internal async Task<bool> PasteScanAsync(IDataObject? data, bool explicitClick)
    {
        var files = ScanFilesIn(data);
        var paths = new List<string>();
        if (files.Count > 0)
        {
            foreach (var file in files)
            {
                try
                {
                    // Each file is prepared separately. One that throws gets its own warning while
                    // the rest carry on, and a null result is skipped without a message.
                    var input = await PcScanDocument.PrepareAsync(this, file);
                    if (input is not null)
                    {
                        paths.Add(input);
                    }
                }
                catch (Exception)
                {
                    Notice($"{Path.GetFileName(file)}을 열지 못했습니다 — 20MB 이하의 정상 PDF·사진인지 확인해 주세요.", UiTheme.Warning);
                }
            }
        }
        else if (ScanImageIn(data, explicitClick) is { } image)
        {
            using (image)
            {
                paths.Add(SavePastedImage(image));
            }
        }
        else
        {
            return false;   // 넣을 사진·파일이 없습니다
        }
        if (paths.Count == 0)
        {
            return true; // 열 수 있는 파일이 없었습니다 — 알림은 위에서 했어요.
        }
        AddScanPathsAndOpen(paths);
        return true;
    }

    internal static string SavePastedImage(Image image)
    {
        byte[] png;
        using (var stream = new MemoryStream())
        {
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            png = stream.ToArray();
        }
        // The name is the day plus the first 16 hex digits of the PNG's SHA-256. Pasting the same
        // picture again that day therefore reuses the stored file.
        var path = Path.Combine(PasteDir, $"붙여넣기_{DateTime.Now:yyyyMMdd}_{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(png))[..16]}.png");
        if (!File.Exists(path))
        {
            // Bytes go to a uniquely named temp file first and are then moved into place, so the
            // target never appears half written. The finally block removes the temp file if the
            // move didn't happen.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, png);
                File.Move(temp, path, overwrite: true); // 내용 주소가 같아도 나중 시도가 깨진 파일을 덮어쓰게 해요
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }
        return path;
    }

    private void AddScanPathsAndOpen(List<string> paths)
    {
        // An empty batch name becomes the current month, day and time and is written back to the
        // box, so later pastes join the same batch.
        var batch = _batchName.Text.Trim();
        if (batch.Length == 0)
        {
            batch = $"배치 {DateTime.Now:MM-dd HH:mm}";
            _batchName.Text = batch;
        }
        // Photo mode selects the "produce" tag. When AddFilePaths reports nothing added, nothing
        // is selected.
        if (AddFilePaths(paths, batch, _photoMode.Checked ? "produce" : "").Item1 == 0) return;
        // 새로 넣은 스캔을 경로로 찾아 바로 보여 줘요(#45).
        var last = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        var item = _db.GetAutoScanItems("purchase", DateTime.Today.AddMonths(-3), DateTime.Today.AddDays(1))
            .Where(x => last.Contains(x.ImagePath)).OrderByDescending(x => x.Id).FirstOrDefault();
        if (item is not null)
        {
            SelectTreeItem(item.Id);
        }
    }

    /// <summary>
    /// 화면의 모든 컨트롤에 파일 끌어다 놓기를 겁니다 — 텍스트 상자와
    /// 이미 끌어다 놓기를 받는 컨트롤은 뺍니다.
    /// </summary>
    private void WireScanDrop()
    {
        void Wire(Control c)
        {
            if (c is TextBoxBase || c.AllowDrop) return;
            c.AllowDrop = true;
            c.DragEnter += OnScanDragEnter;
            c.DragDrop += OnScanDragDrop;
        }
        void Walk(Control root)
        {
            Wire(root);
            foreach (Control child in root.Controls) Walk(child);
        }
        Walk(this);
    }

    /// <summary>
    /// Shows the copy cursor only when the drag carries at least one scannable file.
    /// </summary>
    private static void OnScanDragEnter(object? sender, DragEventArgs e)
        => e.Effect = ScanFilesIn(e.Data).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;

    /// <summary>
    /// This is an async void handler, so exceptions are caught here. A drop is treated like an
    /// explicit click.
    /// </summary>
    private async void OnScanDragDrop(object? sender, DragEventArgs e)
    {
        try { await PasteScanAsync(e.Data, true); }
        catch (Exception ex) { Notice("끌어다 놓은 파일을 넣지 못했습니다: " + ex.Message, UiTheme.Warning); }
    }

    /// <summary>테스트용 — 붙여넣기 경로를 그대로 부릅니다.</summary>
    internal Task<bool> PasteScanForTest(IDataObject? data, bool explicitClick) => PasteScanAsync(data, explicitClick);

    internal long? CurrentScanIdForTest => _current?.Id;
    /// <summary>
    /// Searches two levels, group nodes and their children, and returns an empty string when no
    /// node carries that scan id.
    /// </summary>
    internal string TreeLabelForTest(long id)
        => _tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>())
            .FirstOrDefault(n => n.Tag is AutoScanItem item && item.Id == id)?.Text ?? "";
    /// <summary>
    /// Empty while the banner is hidden.
    /// </summary>
    internal string PdaBannerForTest => _pdaBanner.Visible ? _pdaText.Text : "";
}
