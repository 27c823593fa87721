/*
 * Dialog for typing the codes a partner uses for our products, one editable column per product
 * row. _codes holds the working copy: it is loaded from the database, changed by cell edits and by
 * clipboard pastes through ApplyPaste, and written back only by Save. Fill rebuilds the grid from
 * _rows and _codes whenever the search text changes or after a paste. On closing without OK,
 * Changed compares the non-blank codes with the stored ones and asks whether to save.
 */
using System;

using System.Collections.Generic;

using System.Drawing;

using System.Linq;

using System.Windows.Forms;

namespace JalvaTec;

// 거래처별 품목코드 맞추기 — 우리 품목에 그 거래처가 부르는 코드를 붙인다.
// 명세표(엑셀복사·CSV)에만 첫 칸으로 나가고 전표·재고·잔액은 건드리지 않는다.
// 표를 직접 채우는 대신 거래처가 준 코드표(코드·품목명)를 엑셀에서 복사해 붙여넣어도 받는다.
internal sealed class PartnerItemCodeForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly Partner _partner;
    /// <summary>
    /// Edits keep blank entries here; Changed and UpdateCount treat them as absent.
    /// </summary>
    private readonly Dictionary<long, string> _codes;      // 품목 id → 거래처 코드
    /// <summary>
    /// Fixed at construction; the search filter only hides rows in the grid.
    /// </summary>
    private readonly List<Product> _rows;
    private readonly DataGridView _grid = UiHelpers.Grid("PartnerItemCode");
    private readonly TextBox _find = new() { Width = 220, PlaceholderText = "품목 찾기", Font = UiHelpers.BaseFont, Margin = new(0, 6, 8, 0) };
    private readonly Label _count = new() { AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new(10, 9, 0, 0) };

    public PartnerItemCodeForm(AppDb db, Partner partner)
    {
        _db = db;
        _partner = partner;
        _codes = db.GetPartnerItemCodes(partner.Id);
        _rows = LoadProducts(db, partner, _codes);
        Text = partner.Name + " 품목코드 맞추기";
        Size = new(860, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(14) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Controls.Add(layout);

        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        header.Controls.Add(new Label { Text = partner.Name + " 품목코드 맞추기", AutoSize = true, Font = new Font("맑은 고딕", 13f, FontStyle.Bold), ForeColor = UiTheme.TextStrong });
        header.Controls.Add(new Label { Text = "오른쪽 칸에 " + partner.Name + "에서 쓰는 코드를 입력하세요. 이 거래처에 보내는 명세표를 엑셀로 복사하거나 CSV로 받으면 맨 앞에 이 코드가 나옵니다.\n전표·재고·잔액에는 아무 영향이 없습니다. 거래처가 준 코드표(코드·품목명)를 엑셀에서 복사해 [붙여넣기]해도 됩니다.", AutoSize = true, MaximumSize = new(800, 0), ForeColor = UiTheme.TextMuted, Margin = new(2, 4, 0, 4) });
        layout.Controls.Add(header, 0, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // Setting OK after saving lets the FormClosing handler skip the unsaved-changes prompt.
        var save = UiHelpers.PrimaryButton("저장"); save.Click += (_, _) => { Save(); DialogResult = DialogResult.OK; };
        var paste = UiHelpers.OutlineButton("붙여넣기"); paste.Click += (_, _) => PasteFromClipboard();
        var excel = UiHelpers.OutlineButton("엑셀"); excel.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, partner.Name + "_품목코드", false);
        var close = UiHelpers.OutlineButton("닫기"); close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        actions.Controls.AddRange(new Control[] { _find, save, paste, excel, close, _count });
        layout.Controls.Add(actions, 0, 1);

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // Only the Code column is editable; Id is given width 1 and then hidden, and serves only
        // to map rows back to products.
        foreach (var (name, header2, width) in new[] { ("Id", "ID", 1), ("OurCode", "우리 코드", 100), ("Product", "품목", 240), ("Spec", "규격", 90), ("Unit", "단위", 60), ("Code", partner.Name + " 코드", 160) })
            UiHelpers.AddTextColumn(_grid, name, header2, width, readOnly: name != "Code");
        _grid.Columns["Id"].Visible = false;
        _grid.Columns["Code"].DefaultCellStyle.BackColor = Color.FromArgb(255, 252, 224);
        _grid.CellEndEdit += (_, e) =>
        {
            var id = _grid.Rows[e.RowIndex].Cells["Id"].Value;
            // The trimmed cell text is stored even when empty, so clearing a cell removes the code
            // at the next Save.
            if (id != null) { _codes[Convert.ToInt64(id)] = Convert.ToString(_grid.Rows[e.RowIndex].Cells["Code"].Value)?.Trim() ?? ""; UpdateCount(); }
        };
        _grid.KeyDown += (_, e) =>
        {
            // Ctrl+V is taken over only outside edit mode, so pasting inside a cell still edits
            // that cell.
            if (e.Control && e.KeyCode == Keys.V && !_grid.IsCurrentCellInEditMode) { PasteFromClipboard(); e.Handled = true; }
        };
        layout.Controls.Add(_grid, 0, 2);
        _find.TextChanged += (_, _) => Fill();
        FormClosing += (_, e) =>
        {
            // Yes saves and closes, No closes without saving, and Cancel keeps the dialog open.
            if (DialogResult == DialogResult.OK || !Changed()) return;
            var r = MessageBox.Show(this, "입력한 코드를 저장할까요?", "품목코드 매칭", MessageBoxButtons.YesNoCancel);
            if (r == DialogResult.Cancel) { e.Cancel = true; return; }
            if (r == DialogResult.Yes) Save();
        };
        Fill();
    }

    // 이 거래처에 거래가 있었던 품목 + 이미 코드를 적어 둔 품목.
    internal static List<Product> LoadProducts(AppDb db, Partner partner, IReadOnlyDictionary<long, string> codes)
    {
        // Store partners draw on sale history; every other kind draws on purchase history.
        var kind = partner.Kind == PartnerKind.Store ? TransactionKind.Sale : TransactionKind.Purchase;
        var ids = db.GetPartnerRecentProductPrices(partner.Id, kind).Where(r => r.ProductId > 0).Select(r => r.ProductId).ToList();
        // Products that already have a code stay listed even without recent trades.
        foreach (var id in codes.Keys.Where(k => !ids.Contains(k))) ids.Add(id);
        var byId = db.GetProductsByIds(ids);
        // Ids with no product returned are dropped, and the history order is kept.
        return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    private void Fill()
    {
        var q = _find.Text.Trim().Replace(" ", "");
        _grid.Rows.Clear();
        foreach (var p in _rows)
        {
            // The query has spaces removed and is matched case-insensitively against the
            // space-free name, our code and the partner code joined together; for example "ab 1"
            // becomes "ab1".
            if (q.Length > 0 && ((p.Name.Replace(" ", "") + p.Code + _codes.GetValueOrDefault(p.Id)).Contains(q, StringComparison.OrdinalIgnoreCase)) == false) continue;
            var rowIndex = _grid.Rows.Add(p.Id, p.Code, p.Name, p.Spec, p.Unit, _codes.GetValueOrDefault(p.Id) ?? "");
            _grid.Rows[rowIndex].Cells["Code"].Style.BackColor = Color.FromArgb(255, 252, 224);
        }
        UpdateCount();
    }

    /// <summary>
    /// Counts cover all loaded products, not just the rows the filter shows.
    /// </summary>
    private void UpdateCount() => _count.Text = $"품목 {_rows.Count}개 · 코드 적은 것 {_rows.Count(p => (_codes.GetValueOrDefault(p.Id) ?? "").Trim().Length > 0)}개";

    private bool Changed()
    {
        var saved = _db.GetPartnerItemCodes(_partner.Id);
        var now = _codes.Where(kv => kv.Value.Trim().Length > 0).ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
        // Values are compared trimmed and blanks are ignored, so typing a code and then clearing
        // it again counts as no change.
        return now.Count != saved.Count || now.Any(kv => !saved.TryGetValue(kv.Key, out var v) || v != kv.Value);
    }

    private void Save()
    {
        // Commits a cell still being edited, so CellEndEdit copies its value into _codes before
        // the write.
        _grid.EndEdit();
        _db.ReplacePartnerItemCodes(_partner.Id, _codes);
    }

    private void PasteFromClipboard()
    {
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        if (text.Trim().Length == 0)
        {
            MessageBox.Show(this, "엑셀에서 '코드'와 '품목명' 두 칸을 복사한 뒤 눌러 주세요.", "붙여넣기");
            return;
        }
        // ApplyPaste writes into _codes directly; nothing reaches the database until Save.
        var (matched, unknown) = ApplyPaste(text, _rows, _codes);
        Fill();
        // At most eight unmatched lines are listed, and an ellipsis marks any more.
        MessageBox.Show(this, $"{matched}개 품목에 코드를 넣었습니다." + (unknown.Count > 0
            ? "\n\n품목을 못 찾은 줄 " + unknown.Count + "개:\n" + string.Join("\n", unknown.Take(8)) + (unknown.Count > 8 ? "\n…" : "") + "\n(위 표에 직접 입력해 주세요)" : "")
            + "\n\n[저장]을 눌러야 남습니다.", "붙여넣기");
    }

    // 엑셀 두 칸(거래처 코드·품목명)을 품목에 붙인다. 같은 줄에 품목을 가리키는 말이 있으면 그 옆에
    // 아직 적지 않은 첫 말을 코드로 받는다(첫 줄의 제목 줄은 건너뛴다). 반환: (붙인 개수, 못 찾은 줄).
    internal static (int Matched, List<string> Unknown) ApplyPaste(string text, IReadOnlyList<Product> rows, Dictionary<long, string> codes)
    {
        // Each product is indexed by its normalized code, name and name+spec; on a collision the
        // first product keeps the key.
        var lookup = new Dictionary<string, Product>();
        foreach (var p in rows)
            foreach (var key in new[] { p.Code, p.Name, p.Name + p.Spec }.Select(Norm).Where(k => k.Length > 0))
                lookup.TryAdd(key, p);
        var matched = 0;
        var unknown = new List<string>();
        var first = true;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            // Tab-separated lines are split on tabs, and the others on commas; quotes and blank
            // cells are dropped.
            var cells = (raw.Contains('\t') ? raw.Split('\t') : raw.Split(',')).Select(c => c.Trim().Trim('"').Trim()).Where(c => c.Length > 0).ToList();
            // Lines with fewer than two non-empty cells are skipped without using up the
            // header-row check.
            if (cells.Count < 2) continue;
            var headerRow = first;
            first = false;
            Product? hit = null;
            var hitIndex = -1;
            // The leftmost cell that matches a product decides the product.
            for (var i = 0; i < cells.Count && hit == null; i++)
                if (lookup.TryGetValue(Norm(cells[i]), out var p)) { hit = p; hitIndex = i; }
            if (hit == null)
            {
                // A header is skipped only if it is the first counted line, matches no product,
                // and has a label-like cell; any other unmatched line is reported.
                if (headerRow && cells.Any(c => c.Contains("코드") || c.Contains("품목") || c.Contains("상품"))) continue;  // 제목 줄
                unknown.Add(raw.Trim());
                continue;
            }
            // For "A-100<tab>Sugar" where Sugar is a product name, the hit is at index 1 and
            // "A-100" becomes the code.
            var code = cells.Where((c, i) => i != hitIndex && Norm(c) != Norm(hit.Name) && Norm(c) != Norm(hit.Spec) && Norm(c) != Norm(hit.Code)).FirstOrDefault();
            if (code == null) { unknown.Add(raw.Trim()); continue; }
            // Existing codes are overwritten, so a later line for the same product wins.
            codes[hit.Id] = code;
            matched++;
        }
        return (matched, unknown);
    }

    /// <summary>
    /// Plain and no-break spaces are removed and letters lowercased, so "Sugar 1kg" and "sugar1KG"
    /// index alike.
    /// </summary>
    internal static string Norm(string s) => s.Replace(" ", "").Replace("\u00A0", "").Trim().ToLowerInvariant();
}
