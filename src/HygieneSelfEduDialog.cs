/*
 * Edits one in-store hygiene training session: date, hours, attendees, teacher and content.
 * Attendees come from a checklist of active employee names plus a free-text box. On load, saved
 * names that match an employee are checked and any others go into the box, so they are kept when
 * the record is saved again. The teacher box offers the hygiene checker list and defaults to the
 * saved teacher, then the main checker, then the company representative setting. Result builds a
 * new HygieneEdu from the controls, keeping the original id.
 */
using System.Drawing;
using System.Globalization;

namespace JalvaTec;

/// <summary>매장 자체 위생교육 한 회분 입력 화면.</summary>
internal sealed class HygieneSelfEduDialog : FitDialogForm
{
    private readonly DateTimePicker _date;
    private readonly NumericUpDown _hours;
    private readonly CheckedListBox _people;
    private readonly TextBox _others;
    private readonly ComboBox _teacher;
    private readonly TextBox _content;
    /// <summary>
    /// This is 0 for a new session and the existing Id otherwise. Result carries it through
    /// unchanged.
    /// </summary>
    private readonly long _id;

    /// <summary>
    /// Each read builds a fresh record from the current control values. The date is formatted with
    /// the invariant culture so the stored text stays yyyy-MM-dd.
    /// </summary>
    public HygieneEdu Result => new(_id, _date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Attendees, _hours.Value, _content.Text, _teacher.Text);

    /// <summary>체크한 직원 + 아래 칸에 쓴 사람들 — 쉼표로 이어, 없으면 빈 문자열.</summary>
    internal string Attendees => string.Join(", ", _people.CheckedItems.Cast<string>()
        .Concat(_others.Text.Split(',', '·', '、').Select(s => s.Trim()).Where(s => s.Length > 0)).Distinct());

    public HygieneSelfEduDialog(AppDb db, HygieneEdu? edu)
    {
        Text = "매장 자체 위생교육 기록"; Font = new Font("맑은 고딕", 10.5f);
        StartPosition = FormStartPosition.CenterParent; Size = new Size(620, 560);
        MinimizeBox = false; MaximizeBox = false;

        _date = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 140 };
        _hours = new NumericUpDown { DecimalPlaces = 1, Increment = 0.5M, Minimum = 0.5M, Maximum = 24M, Width = 90 };
        _people = new CheckedListBox { CheckOnClick = true, Height = 120, Dock = DockStyle.Fill, IntegralHeight = false };
        _others = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "목록에 없는 사람(쉼표로)" };
        _teacher = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 200, MaxLength = 80 };
        _content = new TextBox { Multiline = true, Dock = DockStyle.Fill, Height = 90, ScrollBars = ScrollBars.Vertical };
        _id = edu?.Id ?? 0;
        // Names are trimmed, blanks are dropped and duplicates removed, so each name appears once
        // in the checklist. The exact trimmed text is what Contains matches against below.
        var employees = db.GetEmployees(false).Where(e => e.IsActive)
            .Select(e => e.Name.Trim()).Where(n => n.Length > 0).Distinct().ToList();
        // Saved attendees are split on commas only, which matches the ", " join in Attendees. For
        // example, "Kim, Lee, Park" with employees Kim and Lee checks those two and puts "Park" in
        // the extra-names box.
        var chosen = (edu?.Attendees ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        foreach (var n in employees) _people.Items.Add(n, edu == null || chosen.Contains(n)); // 새 기록은 직원 명단을 다 띄워 두고, 뺄 사람을 풉니다
        // Names not in the current employee list are moved into the free-text box, so they survive
        // a re-save.
        _others.Text = string.Join(", ", chosen.Where(n => !employees.Contains(n)));

        // 강사 칸(콤보) — 위생 점검자 목록을 넣고, 기본은 주 점검자, 없으면 대표자 이름.
        foreach (var n in HygieneCheckers.Load(db)) _teacher.Items.Add(n);
        var main = HygieneCheckers.MainOf(db);
        // A saved non-empty teacher wins. Otherwise the main checker is used, and if that is
        // empty, the trimmed representative setting.
        _teacher.Text = edu?.Teacher is { Length: > 0 } t ? t
            : main.Length > 0 ? main : db.GetSetting("company.representative", "").Trim();
        // An unparsable saved date falls back to today.
        _date.Value = edu != null && LeaveCalc.TryParseDate(edu.Date, out var d) ? d : DateTime.Today;
        // New sessions default to 1 hour. Clamping to 0.5–24 avoids an exception on out-of-range
        // stored hours.
        _hours.Value = Math.Clamp(edu?.Hours ?? 1M, _hours.Minimum, _hours.Maximum);
        _content.Text = edu?.Content ?? "개인위생(손 씻기·위생복), 교차오염 방지, 냉장·냉동 온도 관리, 유통기한·폐기품 관리";

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(root); int row = 0;
        // AutoSize rows fit their control. The checklist gets a fixed 130-pixel row and the
        // content box a percent row that takes the leftover height.
        void add(string l, Control c, SizeType type = SizeType.AutoSize, float h = 0) {
            root.RowStyles.Add(type == SizeType.AutoSize ? new RowStyle(SizeType.AutoSize) : new RowStyle(type, h));
            root.Controls.Add(new Label { Text = l, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, row);
            root.Controls.Add(c, 1, row++);
        }
        add("날짜", _date); add("시간", _hours);
        add("대상자", _people, SizeType.Absolute, 130);
        // The empty caption places the extra-names box directly under the checklist.
        add("", _others);
        add("강사", _teacher);
        add("내용", _content, SizeType.Percent, 100);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        // Saving does no validation, so an empty attendee list is accepted.
        var save = UiHelpers.PrimaryButton("저장"); save.Click += (_, __) => DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소"); cancel.Click += (_, __) => DialogResult = DialogResult.Cancel;
        actions.Controls.AddRange([save, cancel]);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(actions, 1, row);
        AcceptButton = save; CancelButton = cancel;

        // With no active employees the checklist is empty, so the placeholder asks for names to be
        // typed instead.
        if (employees.Count == 0) _others.PlaceholderText = "직원 목록이 비어 있습니다 — 이름을 쉼표로 입력하세요";
    }

    /// <summary>목록에 있는 사람 수(시험용).</summary>
    internal int PeopleCountForTest => _people.Items.Count;
    internal string TeacherForTest => _teacher.Text;
    /// <summary>
    /// IndexOf returns -1 for a name that is not listed, which is then ignored.
    /// </summary>
    internal void UncheckForTest(string name) { var i = _people.Items.IndexOf(name); if (i >= 0) _people.SetItemChecked(i, false); }
    internal void SetOthersForTest(string text) => _others.Text = text;
}
