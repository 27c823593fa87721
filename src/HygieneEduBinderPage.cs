using System.Diagnostics;

namespace JalvaTec;

/// <summary>
/// 위생교육·수료증철 — 해마다 영업자 위생교육(정기·신규) 이수 기록과 수료증, 매장 자체 위생교육 기록을 모아 두고,
/// 점검 때 낼 한 해 묶음 PDF를 만든다. 수료증 칸에 사진·PDF를 끌어다 놓으면 그 파일로 기록 창이 열린다.
/// </summary>
internal sealed class HygieneEduBinderPage : UserControl, IPageActivated
{
    private static readonly string[] Kinds = ["정기", "신규"];
    private readonly AppDb _db;
    private readonly NumericUpDown _year = new() { Minimum = 2000, Maximum = 2100, Width = 80 };
    private readonly FlowLayoutPanel _cards = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4) };
    private readonly DataGridView _edu = UiHelpers.Grid("HygieneSelfEdu");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 28, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextSecondary, Padding = new(4, 4, 0, 0) };

    public HygieneEduBinderPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PageBg;
        Padding = new Padding(6);
        _year.Value = DateTime.Today.Year;

        FishTracePage.Setup(_edu, "교육일", "시간", "대상", "강사", "내용");
        _edu.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Run(EditEdu); };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🎓 위생교육·수료증철", "영업자 위생교육 이수 기록·수료증과 매장 자체 교육을 해마다 모아, 점검 때 낼 묶음 PDF를 만듭니다."));
        bar.Controls.AddRange(new Control[]
        {
            new Label { Text = "연도", AutoSize = true, Padding = new Padding(4, 8, 0, 0) }, _year,
            Tool("🖨 수료증철 PDF", BinderPdf)
        });
        var eduBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        eduBar.Controls.Add(new Label { Text = "매장 자체 위생교육(종사자)", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 8, 10, 0) });
        eduBar.Controls.AddRange(new Control[] { Tool("+ 교육 기록", AddEdu), Tool("고치기", EditEdu), Tool("지우기", DeleteEdu) });

        Controls.Add(_edu);
        Controls.Add(eduBar);
        Controls.Add(_cards);
        Controls.Add(bar);
        Controls.Add(_status);
        _year.ValueChanged += (_, _) => OnActivated();
        OnActivated();
    }

    private int Year => (int)_year.Value;

    private Button Tool(string text, Action click) => FishTracePage.Tool(this, "위생교육·수료증철", text, click);

    private void Run(Action action) => FishTracePage.Run(this, "위생교육·수료증철", action);

    public void OnActivated()
    {
        foreach (Control c in _cards.Controls) (c as Panel)?.Controls.OfType<PictureBox>().FirstOrDefault()?.Image?.Dispose();
        _cards.Controls.Clear();
        var certs = _db.GetHygieneCerts(Year);
        var required = HygieneEduRules.RequiredKinds(_db);
        foreach (var kind in Kinds) _cards.Controls.Add(Card(kind, certs.FirstOrDefault(c => c.Kind == kind), required.Contains(kind)));

        _edu.Rows.Clear();
        var year = Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        foreach (var e in _db.GetHygieneEdu().Where(e => e.Date.StartsWith(year, StringComparison.Ordinal)))
        {
            var i = _edu.Rows.Add(e.Date, e.Hours.ToString("0.#"), e.Attendees, e.Teacher, e.Content);
            _edu.Rows[i].Tag = e;
        }
        _status.Text = $"{Year}년 — 영업자 교육 기록 {certs.Count}건 · 자체 교육 {_edu.Rows.Count}회";
    }

    /// <summary>교육 종류 한 칸 — 이수 상태, 수료증 미리보기, [기록·수료증] 단추. 파일을 끌어다 놓을 수 있다.</summary>
    private Control Card(string kind, HygieneCert? cert, bool required)
    {
        var card = new Panel { Width = 420, Height = 190, Margin = new Padding(6), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AllowDrop = true };
        var picture = new PictureBox { Left = 290, Top = 10, Width = 120, Height = 170, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(248, 250, 252) };
        if (cert != null) picture.Image = HygieneEduBinder.Thumbnail(_db, cert, new Size(240, 340));
        var title = new Label { Left = 10, Top = 10, Width = 275, Height = 44, Font = UiHelpers.HeaderFont,
            Text = HygieneEduRules.TitleLong(kind) + (required ? "" : " (해당할 때)") };
        var status = new Label { Left = 10, Top = 58, Width = 275, Height = 80,
            Text = HygieneEduRules.StatusText(_db, cert, Year, kind, DateTime.Today),
            ForeColor = cert != null ? UiTheme.Success : required ? UiTheme.DangerDark : UiTheme.TextMuted };
        var edit = UiHelpers.SoftButton(cert == null ? "이수 기록·수료증 넣기" : "기록·수료증 고치기");
        edit.Left = 10; edit.Top = 144; edit.AutoSize = true;
        edit.Click += (_, _) => Run(() => EditCert(kind, cert, null));
        card.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        card.DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) Run(() => EditCert(kind, cert, f[0])); };
        card.Controls.AddRange(new Control[] { title, status, edit, picture });
        return card;
    }

    private void EditCert(string kind, HygieneCert? cert, string? file)
    {
        using var dialog = new HygieneCertDialog(_db, Year, kind, cert, file);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveHygieneCert(Year, kind, dialog.DoneDate, dialog.Org, dialog.Hours, dialog.FilePath, dialog.Note);
        OnActivated();
    }

    private void AddEdu()
    {
        using var dialog = new HygieneSelfEduDialog(_db, null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveHygieneEdu(dialog.Result);
        OnActivated();
    }

    private HygieneEdu SelectedEdu() => _edu.CurrentRow?.Tag as HygieneEdu ?? throw new InvalidOperationException("교육 기록을 선택하세요.");

    private void EditEdu()
    {
        using var dialog = new HygieneSelfEduDialog(_db, SelectedEdu());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveHygieneEdu(dialog.Result);
        OnActivated();
    }

    private void DeleteEdu()
    {
        var e = SelectedEdu();
        if (MessageBox.Show(this, $"{e.Date} 교육 기록을 지울까요?", "위생교육·수료증철", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _db.DeleteHygieneEdu(e.Id);
        OnActivated();
    }

    private void BinderPdf()
    {
        using var save = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"위생교육수료증철_{Year}.pdf" };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        Cursor = Cursors.WaitCursor;
        HygieneEduBinder.Result result;
        try { result = HygieneEduBinder.BuildYearPdf(_db, Year); }
        finally { Cursor = Cursors.Default; }
        File.WriteAllBytes(save.FileName, result.Pdf);
        if (result.Skipped.Count > 0)
            MessageBox.Show(this, $"{result.Pages}쪽으로 만들었습니다. 넣지 못한 것:\n - " + string.Join("\n - ", result.Skipped), "수료증철");
        try { Process.Start(new ProcessStartInfo(save.FileName) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { _status.Text = "PDF를 저장했습니다: " + save.FileName; }
    }
}
