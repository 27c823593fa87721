/*
 * Collects one completion record for a yearly hygiene course: the completion date, the
 * institution, hours and a memo, plus an optional path to a certificate file that the caller files
 * away on save. The constructor fills the fields from an existing record or from defaults, looks
 * up any stored certificate file to describe it, and can preselect a file passed in. The picker
 * button, drag-and-drop onto the form and direct calls all choose a file through SetFile. After
 * the dialog closes with OK, the caller reads the public properties.
 */
using System.Drawing;
using System.Globalization;

namespace JalvaTec;

/// <summary>수료증·이수 기록 짓기 화면. 수료증 파일은 서류함에 넣고, 이 화면은 이수 기록을 적습니다.</summary>
internal sealed class HygieneCertDialog : FitDialogForm
{
    private readonly DateTimePicker _date;
    private readonly TextBox _org;
    private readonly NumericUpDown _hours;
    private readonly Label _file;
    private readonly TextBox _note;
    public DateTime DoneDate => _date.Value.Date;
    public string Org => _org.Text.Trim();
    public decimal Hours => _hours.Value;
    public string Note => _note.Text.Trim();
    /// <summary>저장 때 서류함에 넣을 수료증 파일 경로. 바꾸지 않으면 비어 있습니다.</summary>
    public string? FilePath { get; private set; }

    public HygieneCertDialog(AppDb db, int year, string kind, HygieneCert? cert, string? file)
    {
        Text = $"{year}년 {HygieneEduRules.Title(kind)} — 이수 기록·수료증";
        Font = new Font("맑은 고딕", 10.5f); StartPosition = FormStartPosition.CenterParent; Size = new Size(620, 440);
        MinimizeBox = false; MaximizeBox = false; AllowDrop = true;

        _date = new DateTimePicker { Format = DateTimePickerFormat.Long, Width = 200 };
        // An existing record's DoneDate is used only if it parses as yyyy-MM-dd. Otherwise the
        // default is today when the record's year is the current year, else June 30 of that year.
        _date.Value = cert != null && DateTime.TryParseExact(cert.DoneDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : (DateTime.Today.Year == year ? DateTime.Today : new DateTime(year, 6, 30));
        _org = new TextBox { Dock = DockStyle.Fill, MaxLength = 80, PlaceholderText = "수료증에 적힌 교육 기관 이름" };
        _org.Text = cert?.Org ?? "";
        _hours = new NumericUpDown { DecimalPlaces = 1, Increment = 0.5M, Minimum = 0.5M, Maximum = 100M, Width = 90 };
        // Clamping is needed because setting Value outside Minimum and Maximum throws
        // ArgumentOutOfRangeException. A stored value of 0 becomes 0.5, and 120 becomes 100.
        _hours.Value = Math.Clamp(cert?.Hours ?? HygieneEduRules.DefaultHours(kind), _hours.Minimum, _hours.Maximum);
        _file = new Label { AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = UiTheme.TextMuted };
        _note = new TextBox { Dock = DockStyle.Fill, MaxLength = 200, PlaceholderText = "메모(없으면 비워 두세요)" };
        _note.Text = cert?.Note ?? "";

        // The stored file is looked up only for an existing record, and only to build the status
        // text below.
        var saved = cert == null ? null : db.HygieneCertFile(cert);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(root);
        int row = 0;
        // Each call adds an auto-sized row with a caption in column 0 and the control in column 1,
        // then advances row. The call order sets the on-screen order.
        void Put(string label, Control c) { root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 0, 0) }, 0, row); root.Controls.Add(c, 1, row++); }
        Put("이수일", _date);
        Put("교육 기관", _org);
        Put("교육 시간", _hours);
        var pick = UiHelpers.SoftButton("📎 사진·PDF 선택");
        pick.AutoSize = true;
        pick.Click += PickFile_Click;
        var fileRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Dock = DockStyle.Fill };
        fileRow.Controls.AddRange([pick, _file]);
        Put("수료증", fileRow);
        Put("메모", _note);
        // The hint row has no caption, so its label goes in column 1 only.
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var hint = new Label { Text = "여기 창에 수료증 사진·PDF를 끌어다 놓아도 됩니다", AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(0, 6, 0, 6) };
        root.Controls.Add(hint, 1, row++);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var save = UiHelpers.PrimaryButton("저장"); save.Click += Save_Click;
        var cancel = UiHelpers.SoftButton("취소"); cancel.Click += Cancel_Click;
        actions.Controls.AddRange([save, cancel]);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(actions, 1, row);
        AcceptButton = save; CancelButton = cancel;

        // This describes the file already stored. When a file is passed in, SetFile on the next
        // line overwrites this text.
        _file.Text = saved == null ? "아직 수료증 파일 없음 — 없어도 이수 기록은 저장됩니다"
            : $"지금 보관된 수료증: {saved.Value.Item1.Title} (새 파일을 선택하면 바뀝니다 — 예전 파일도 서류함에 남음)";
        // If the passed file is not accepted, an error shows in the label and FilePath stays null.
        if (file != null) SetFile(file);
        // A drop is offered as a copy only when the data carries a file list. Anything else shows
        // the no-drop cursor.
        DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += Form_DragDrop;
    }

    /// <summary>수료증 파일로 고릅니다 — 사진·PDF가 아니면 안내만 띄우고 받아들이지 않습니다.</summary>
    internal void SetFile(string path)
    {
        // A rejected path leaves FilePath as it was, so a file accepted earlier is still the one
        // handed back.
        if (!HygieneEduRules.Accepts(path)) { _file.Text = "이 파일은 넣을 수 없습니다 — 사진(JPG·PNG)이나 PDF로 넣어 주세요"; _file.ForeColor = Color.Firebrick; return; }
        FilePath = path;
        _file.Text = "넣을 파일: " + Path.GetFileName(path);
        _file.ForeColor = Color.FromArgb(22, 101, 52);
    }

    private void PickFile_Click(object? sender, EventArgs e)
    {
        using var d = new OpenFileDialog
        {
            Filter = "수료증 사진·PDF|*.jpg;*.jpeg;*.png;*.pdf;*.bmp;*.gif;*.tif;*.tiff|모든 파일|*.*",
        };
        // If the dialog is cancelled, neither FilePath nor the label changes.
        if (d.ShowDialog(this) == DialogResult.OK) SetFile(d.FileName);
    }
    /// <summary>
    /// OK only closes the dialog and does no validation. The caller reads the properties
    /// afterwards.
    /// </summary>
    private void Save_Click(object? sender, EventArgs e) => DialogResult = DialogResult.OK;                       // 저장
    private void Cancel_Click(object? sender, EventArgs e) => DialogResult = DialogResult.Cancel;                 // 취소
    /// <summary>
    /// When several files are dropped, only the first is used. The rest are ignored.
    /// </summary>
    private void Form_DragDrop(object? sender, DragEventArgs e) { if (e.Data?.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) SetFile(f[0]); }
}
