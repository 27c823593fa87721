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

    /// <summary>
    /// Shows the copy cursor only when the drag carries at least one scannable file.
    /// </summary>
    private static void OnScanDragEnter(object? sender, DragEventArgs e)
        => e.Effect = ScanFilesIn(e.Data).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;

    /// <summary>테스트용 — 붙여넣기 경로를 그대로 부릅니다.</summary>
    internal Task<bool> PasteScanForTest(IDataObject? data, bool explicitClick) => PasteScanAsync(data, explicitClick);
}
