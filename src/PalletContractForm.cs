/*
 * A dialog that lists pallet rental contracts from AppDb in a read-only grid and edits one of them
 * in a panel below it. Selecting a grid row copies that contract into the fields through Show.
 * Current reads the fields back into a PalletContract, and SaveCurrent stores it, then reloads the
 * grid and reselects the saved row by id. The field _id holds the id of the contract being edited,
 * and 0 means an unsaved new one. An attached contract file is copied into a pallet_docs folder,
 * and only its stored name and original name are kept with the record.
 */
namespace JalvaTec;

using System.Diagnostics;
using System.Globalization;

internal sealed class PalletContractForm : FitDialogForm
{
    /// <summary>
    /// The company box is an editable drop-down, so a name not in this list can also be typed and
    /// saved.
    /// </summary>
    public static readonly string[] Companies = ["KPP", "AJU", "기타"];
    /// <summary>
    /// Show uses the first entry as the pallet type for a new contract.
    /// </summary>
    public static readonly string[] Types = ["T11(1100×1100)", "T12(1200×1000)", "플라스틱", "기타"];

    private readonly AppDb _db;
    internal readonly DataGridView Grid;
    internal readonly ComboBox Company = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 150 };
    internal readonly TextBox CustomerNo = new TextBox { Width = 150 };
    private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 150 };
    internal readonly TextBox DailyFee = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _moveFee = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _lossFee = new TextBox { Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly DateTimePicker _start = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 130 };
    private readonly DateTimePicker _end = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 130 };
    private readonly TextBox _manager = new TextBox { Width = 150 };
    private readonly TextBox _phone = new TextBox { Width = 150 };
    internal readonly TextBox Memo = new TextBox { Multiline = true, Height = 54, Width = 560, ScrollBars = ScrollBars.Vertical };
    private readonly Label _file = new Label { AutoSize = true, Margin = new Padding(6, 7, 6, 0), ForeColor = UiTheme.TextSecondary };

    /// <summary>
    /// Grid row i shows _rows[i], and both SelectionChanged and LoadRows rely on that order.
    /// </summary>
    private List<PalletContract> _rows = [];
    /// <summary>
    /// Id of the contract in the fields. DeleteCurrent does nothing while it is 0.
    /// </summary>
    private long _id;
    /// <summary>
    /// _fileName is the copy's name inside DocDir, and _fileNote is the original file name shown to
    /// the user.
    /// </summary>
    private string _fileName = "", _fileNote = "";

    public static string DocDir
    {
        get
        {
            // CreateDirectory runs on every read, so callers can copy into the returned folder
            // without checking that it exists.
            var dir = Path.Combine(AppPaths.ReceiptDir, "pallet_docs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public PalletContractForm(AppDb db)
    {
        Grid = UiHelpers.Grid();
        _db = db;
        Text = "파레트 계약 정보";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 600);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("맑은 고딕", 10F);

        Grid.Dock = DockStyle.Fill;
        Grid.ReadOnly = true;
        Grid.MultiSelect = false;
        Grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // Column order matches the value order in LoadRows' Rows.Add. Move fee, phone and memo
        // appear only in the edit panel.
        foreach (var (n, t, w) in new[]
                     { ("Company", "회사", 70), ("No", "고객번호", 110), ("Type", "종류", 120), ("Daily", "임대료/일", 80), ("Loss", "분실 변상", 80), ("Period", "계약 기간", 190), ("Manager", "담당자", 110), ("File", "계약서", 60) })
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = t, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (n is "Daily" or "Loss") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns.Add(c);
        }
        Grid.SelectionChanged += (_, _) =>
        {
            // The bounds check stops selection events raised while the grid is being rebuilt from
            // indexing past _rows.
            if (Grid.CurrentRow is { Index: >= 0 } row && row.Index < _rows.Count) Show(_rows[row.Index]);
        };

        Label L(string s) => new Label { Text = s, AutoSize = true, Margin = new Padding(10, 7, 4, 0) };

        Company.Items.AddRange(Companies);
        _type.Items.AddRange(Types);
        // Each fee box strips commas, parses the text and rewrites it with thousands separators
        // and at most two decimals. For example, "1234.5" becomes "1,234.5". Text that does not
        // parse is left unchanged.
        foreach (var b in new[] { DailyFee, _moveFee, _lossFee })
            InputFormat.Attach(b, s => decimal.TryParse((s ?? "").Replace(",", ""), out var x) ? x.ToString("#,##0.##", CultureInfo.InvariantCulture) : s ?? "");
        InputFormat.Attach(_phone, InputFormat.Phone);
        new HelpTip().SetToolTip(Company, "KPP(한국파렛트풀)·AJU(아주)·그 밖의 회사는 이름을 직접 적어도 됩니다.");

        var form = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10, 6, 10, 0) };
        var attach = UiHelpers.OutlineButton("계약서 첨부"); attach.AutoSize = true;
        attach.Click += (_, _) => Attach();
        var open = UiHelpers.OutlineButton("열기"); open.AutoSize = true;
        open.Click += (_, _) => OpenFile();
        form.Controls.Add(Row(L("회사"), Company, L("고객번호"), CustomerNo, L("파레트 종류"), _type));
        form.Controls.Add(Row(L("임대료(장·하루)"), DailyFee, L("이동료(장)"), _moveFee, L("분실 변상(장)"), _lossFee, L("원")));
        form.Controls.Add(Row(L("계약 시작"), _start, L("종료"), _end, L("담당자"), _manager, L("전화"), _phone));
        form.Controls.Add(Row(L("메모"), Memo));
        form.Controls.Add(Row(L("계약서"), attach, open, _file));

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        var close = UiHelpers.OutlineButton("닫기"); close.Click += (_, _) => Close();
        var save = UiHelpers.PrimaryButton("저장"); save.Click += (_, _) => SaveCurrent();
        var fresh = UiHelpers.OutlineButton("새 계약");
        // Show(null) resets _id to 0, so the next save creates a new record instead of updating
        // the selected one.
        fresh.Click += (_, _) => { Grid.ClearSelection(); Show(null); Company.Focus(); };
        var del = UiHelpers.OutlineButton("삭제"); del.Click += (_, _) => DeleteCurrent();
        // The panel flows right to left, so close sits at the far right, with save, delete and new
        // contract to its left.
        bottom.Controls.AddRange(new Control[] { close, save, del, fresh });

        Controls.Add(Grid);
        Controls.Add(form);
        Controls.Add(bottom);
        CancelButton = close;
        // Loading runs last because it fills the grid columns and edit fields built above.
        LoadRows();
    }

    /// <summary>
    /// Lays its controls out in a single line that does not wrap. Other classes can use it as well.
    /// </summary>
    internal static FlowLayoutPanel Row(params Control[] cs)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 1, 0, 1) };
        row.Controls.AddRange(cs);
        return row;
    }

    /// <summary>
    /// Commas are removed before the invariant-culture parse, so "1,250.5" gives 1250.5. A blank or
    /// unparsable box gives 0.
    /// </summary>
    private static decimal Money(TextBox t) => decimal.TryParse(t.Text.Replace(",", ""), NumberStyles.Number,
        CultureInfo.InvariantCulture, out var x) ? x : 0;

    /// <summary>
    /// Zero is shown as an empty string, so a blank fee and a zero fee look the same. For example,
    /// 1250.5 shows as "1,250.5" and 3 shows as "3".
    /// </summary>
    private static string M(decimal v) => v == 0 ? "" : v.ToString("#,##0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// keep is the id to reselect after reloading. Setting CurrentCell raises SelectionChanged,
    /// which fills the fields through Show.
    /// </summary>
    private void LoadRows(long keep = 0)
    {
        _rows = _db.GetPalletContracts();
        Grid.Rows.Clear();
        // The period column shows "start ~ end" when either date is set and stays blank when both
        // are empty. The file column is marked when a stored file name exists.
        foreach (var c in _rows)
            Grid.Rows.Add(c.Company, c.CustomerNo, c.PalletType, M(c.DailyFee), M(c.LossFee),
                c.Start.Length + c.End.Length > 0 ? c.Start + " ~ " + c.End : "", c.Manager, c.FileName.Length > 0 ? "있음" : "");
        // FindIndex returns -1 when keep is 0 or that record is gone, and the first row is then
        // selected instead.
        var at = _rows.FindIndex(c => c.Id == keep);
        if (at >= 0) Grid.CurrentCell = Grid.Rows[at].Cells[0];
        else if (_rows.Count > 0) Grid.CurrentCell = Grid.Rows[0].Cells[0];
        else Show(null);
    }

    /// <summary>
    /// With null, it fills the defaults for a new contract: company KPP, the first pallet type,
    /// blank fees and text, unchecked dates and no file.
    /// </summary>
    private void Show(PalletContract? c)
    {
        _id = c?.Id ?? 0;
        Company.Text = c?.Company ?? "KPP";
        CustomerNo.Text = c?.CustomerNo ?? "";
        _type.Text = c?.PalletType ?? Types[0];
        DailyFee.Text = M(c?.DailyFee ?? 0);
        _moveFee.Text = M(c?.MoveFee ?? 0);
        _lossFee.Text = M(c?.LossFee ?? 0);
        SetDate(_start, c?.Start ?? "");
        SetDate(_end, c?.End ?? "");
        _manager.Text = c?.Manager ?? "";
        _phone.Text = c?.Phone ?? "";
        // Memos are stored with bare LF line breaks but shown with CRLF for the multiline box.
        // Converting CRLF to LF first keeps existing CRLF pairs from being doubled. Current
        // reverses this.
        Memo.Text = (c?.Memo ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        _fileName = c?.FileName ?? "";
        _fileNote = c?.FileNote ?? "";
        _file.Text = _fileName.Length > 0 ? _fileNote : "(없음)";
    }

    /// <summary>
    /// A date that is empty or fails to parse unchecks the picker and leaves its old Value in
    /// place. Current ignores that value because the picker is unchecked.
    /// </summary>
    private static void SetDate(DateTimePicker p, string s)
    {
        if (LeaveCalc.TryParseDate(s, out var d)) { p.Value = d; p.Checked = true; }
        else p.Checked = false;
    }

    /// <summary>
    /// Unchecked dates become empty strings, and checked ones become yyyy-MM-dd. Only the company
    /// text is trimmed.
    /// </summary>
    internal PalletContract Current() => new(_id, Company.Text.Trim(), CustomerNo.Text, _type.Text,
        Money(DailyFee), Money(_moveFee), Money(_lossFee),
        _start.Checked ? _start.Value.ToString("yyyy-MM-dd") : "",
        _end.Checked ? _end.Value.ToString("yyyy-MM-dd") : "",
        _manager.Text, _phone.Text, Memo.Text.Replace("\r\n", "\n"), _fileName, _fileNote);

    /// <summary>
    /// Returns the saved record's id, or 0 when the company is blank and nothing was written.
    /// </summary>
    internal long SaveCurrent()
    {
        if (Company.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "회사를 선택하거나 입력해 주세요.", Text);
            return 0;
        }
        var id = _db.SavePalletContract(Current());
        // After LoadRows reselects this id, Show reloads the fields with the values as stored.
        _id = id;
        LoadRows(id);
        return id;
    }

    /// <summary>
    /// Only the database record is removed. The copied contract file stays in DocDir.
    /// </summary>
    private void DeleteCurrent()
    {
        if (_id == 0) return;
        if (MessageBox.Show(this, Company.Text + " 계약 기록을 삭제할까요? (첨부한 계약서 파일은 보관 폴더에 남습니다)",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _db.DeletePalletContract(_id);
        // With no id to keep, the first remaining row is selected, or the form is cleared if none
        // remain.
        LoadRows();
    }

    private void Attach()
    {
        using var dlg = new OpenFileDialog { Title = "계약서 파일", Filter = "문서/이미지|*.pdf;*.jpg;*.jpeg;*.png;*.hwp;*.doc;*.docx;*.xls;*.xlsx|모든 파일|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The copy gets a name produced by UniqueFileName for DocDir. Because overwrite is
            // false, an existing file is never replaced, and a clash raises an IOException that is
            // reported below.
            var name = UiHelpers.UniqueFileName(DocDir, Path.GetFileName(dlg.FileName));
            File.Copy(dlg.FileName, Path.Combine(DocDir, name), false);
            _fileName = name;
            _fileNote = Path.GetFileName(dlg.FileName);
            _file.Text = _fileNote;
            // The record is saved right away when it already exists or a company is entered.
            // Otherwise the attachment stays only in the fields until the user saves, which avoids
            // the blank-company warning.
            if (_id > 0 || Company.Text.Trim().Length > 0) SaveCurrent();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "첨부하지 못했습니다.\n" + e.Message, Text);
        }
    }

    private void OpenFile()
    {
        // The path is rebuilt from the stored name in DocDir, so a file deleted from that folder
        // is reported as missing.
        var p = _fileName.Length > 0 ? Path.Combine(DocDir, _fileName) : "";
        if (p.Length == 0 || !File.Exists(p))
        {
            MessageBox.Show(this, "첨부한 계약서가 없습니다.", Text);
            return;
        }
        // Shell execute opens the file with the program Windows associates with its extension.
        Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
    }
}
