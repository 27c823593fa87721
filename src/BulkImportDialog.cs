/*
 * Imports spreadsheet or CSV rows into records chosen by the caller. PickFile calls MapFile, which
 * reads the table, finds the header row, maps each field to at most one column and returns one
 * dictionary per non-blank row, keyed by field key. The rows are kept in _rows and previewed in
 * the grid. Import hands the full list to the caller's save function, whose return value sets the
 * skipped-count message.
 */
namespace JalvaTec;

/// <summary>
/// 엑셀·CSV 일괄등록 창. 파일의 머리글을 필드 별칭으로 찾아 열을 맞추고, 미리 보여 준 뒤
/// [등록]에서 저장 함수에 넘긴다. 저장 함수는 실제로 넣은 건수를 돌려준다.
/// </summary>
internal sealed class BulkImportDialog : FitDialogForm
{
    /// <summary>머리글을 찾을 때 보는 앞쪽 줄 수.</summary>
    private const int HeaderScanRows = 15;

    private readonly IReadOnlyList<ImportField> _fields;
    /// <summary>
    /// Gets every mapped row and returns how many rows it actually stored.
    /// </summary>
    private readonly Func<List<Dictionary<string, string>>, int> _save;
    private readonly DataGridView _grid = UiHelpers.Grid();
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextSecondary, Padding = new Padding(4, 6, 0, 0) };
    private readonly Button _import;
    private List<Dictionary<string, string>> _rows = new();

    public BulkImportDialog(string title, IReadOnlyList<ImportField> fields, Func<List<Dictionary<string, string>>, int> save)
    {
        _fields = fields;
        _save = save;
        Text = title;
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 560);
        MinimizeBox = false;

        _grid.ReadOnly = true;
        // Grid columns follow the order of _fields, which is the order PickFile writes cell values
        // in.
        foreach (var f in fields) _grid.Columns.Add(f.Key, f.Label + (f.Required ? " *" : ""));
        var guide = new Label
        {
            Dock = DockStyle.Top, Height = 46, ForeColor = UiTheme.TextSecondary, Padding = new Padding(4, 6, 0, 0),
            Text = "엑셀(xlsx)이나 CSV 파일의 첫 줄(머리글)로 칸을 맞춥니다. 알아보는 머리글: "
                + string.Join(" · ", fields.Select(f => f.Label + (f.Required ? "(필수)" : ""))),
        };
        var pick = UiHelpers.OutlineButton("📂 파일 고르기");
        pick.Click += (_, _) => PickFile();
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(0, 4, 0, 0) };
        top.Controls.Add(pick);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        _import = UiHelpers.PrimaryButton("등록");
        _import.Enabled = false;
        _import.Click += (_, _) => Import();
        var cancel = UiHelpers.SoftButton("닫기");
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_import);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 6, 10, 0) };
        body.Controls.Add(_grid);
        body.Controls.Add(_status);
        body.Controls.Add(top);
        body.Controls.Add(guide);
        Controls.Add(body);
        Controls.Add(buttons);
        CancelButton = cancel;
        _status.Text = "파일을 고르세요.";
    }

    private void PickFile()
    {
        using var open = new OpenFileDialog { Title = Text, Filter = "엑셀·CSV|*.xlsx;*.xls;*.csv;*.txt|모든 파일|*.*" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // If reading fails, the previous rows and preview stay as they were.
        try { _rows = MapFile(open.FileName, _fields).ToList(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException or NotSupportedException)
        {
            MessageBox.Show(this, "파일을 읽지 못했습니다.\n" + ex.Message, Text);
            return;
        }
        _grid.Rows.Clear();
        // Only the first 1,000 rows are previewed, but Import passes all of them.
        foreach (var row in _rows.Take(1000))
            _grid.Rows.Add(_fields.Select(f => (object)row[f.Key]).ToArray());
        _status.Text = $"{Path.GetFileName(open.FileName)} · {_rows.Count:#,0}줄" + (_rows.Count > 1000 ? " (앞 1,000줄만 보임)" : "");
        _import.Enabled = _rows.Count > 0;
    }

    private void Import()
    {
        int added;
        // The listed errors show a message and leave the dialog open.
        try { added = _save(_rows); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            MessageBox.Show(this, "등록하지 못했습니다.\n" + ex.Message, Text);
            return;
        }
        // Skipped = rows given − rows stored. For example, with 120 rows and 115 stored, 5 are
        // reported as skipped.
        MessageBox.Show(this, $"{added:#,0}건을 등록했습니다." + (added < _rows.Count ? $"\n(이미 있거나 빈 줄 {_rows.Count - added:#,0}건은 건너뜀)" : ""), Text);
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Removes all whitespace and the byte-order mark, then lower-cases, so " Unit Price" and
    /// "unitprice" match.
    /// </summary>
    private static string Norm(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && c != '\uFEFF').ToArray()).ToLowerInvariant();

    /// <summary>
    /// 파일을 읽어 필드 키별 값으로 바꾼다. 머리글 줄은 앞 15줄 중 필드 별칭이 가장 많이 맞는 줄이고,
    /// 별칭은 빈칸·대소문자를 무시하고 같은 글을 먼저, 없으면 머리글이 별칭을 포함하는 열을 쓴다.
    /// 모든 칸이 빈 줄은 빼고, 찾지 못한 필드는 ""로 채운다. 필수 필드의 열이 없으면 InvalidDataException.
    /// </summary>
    public static IEnumerable<Dictionary<string, string>> MapFile(string path, IReadOnlyList<ImportField> fields)
    {
        var table = TabularReader.Read(path);
        int headerRow = -1, best = 0;
        // Only the first HeaderScanRows rows are searched. A row scores one hit per field that has
        // any alias among its cells.
        for (int r = 0; r < Math.Min(HeaderScanRows, table.Count); r++)
        {
            var cells = table[r].Select(Norm).ToList();
            int hits = fields.Count(f => f.Aliases.Any(a => cells.Contains(Norm(a))));
            // A strictly greater score is needed to replace the best row, so on a tie the earlier
            // row wins. If row 0 has 2 hits and row 3 has 4, row 3 becomes the header.
            if (hits > best) { best = hits; headerRow = r; }
        }
        // Thrown when no scanned row matches any alias at all.
        if (headerRow < 0) throw new InvalidDataException("머리글 줄을 찾지 못했습니다: " + string.Join(", ", fields.Select(f => f.Label)));
        var header = table[headerRow].Select(Norm).ToList();
        var columns = new Dictionary<string, int>();
        foreach (var f in fields)
        {
            // Empty aliases are dropped; once normalized they would match every blank header cell.
            var aliases = f.Aliases.Select(Norm).Where(a => a.Length > 0).ToList();
            int col = header.FindIndex(h => aliases.Contains(h));
            // If no exact match is found, the first header containing an alias is used. A header
            // whose first position is already taken by an earlier field is skipped.
            if (col < 0) col = header.FindIndex(h => h.Length > 0 && aliases.Any(a => h.Contains(a)) && !columns.ContainsValue(header.IndexOf(h)));
            // A column already taken by an earlier field is not reused, so field order decides
            // conflicts. An optional field without a column stays unmapped and reads as "".
            if (col >= 0 && !columns.ContainsValue(col)) columns[f.Key] = col;
            else if (f.Required) throw new InvalidDataException($"'{f.Label}' 열이 없습니다.");
        }
        var rows = new List<Dictionary<string, string>>();
        for (int r = headerRow + 1; r < table.Count; r++)
        {
            var cells = table[r];
            // Rows shorter than the mapped column index and null cells both give "", and values
            // are trimmed.
            var row = fields.ToDictionary(f => f.Key,
                f => columns.TryGetValue(f.Key, out var c) && c < cells.Length ? (cells[c] ?? "").Trim() : "");
            // Blank rows are dropped. The whole list is built before returning, so read errors
            // show up inside PickFile's try.
            if (row.Values.All(v => v.Length == 0)) continue;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>금액·수량 칸 읽기: 쉼표·원·₩을 무시하고 괄호는 음수, 읽을 수 없으면 0.</summary>
    public static decimal ParseMoney(string raw) => HometaxInvoiceFile.ParseMoney(raw);
}
