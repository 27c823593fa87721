/*
 * Lets the user register, edit and delete scales in a list backed by AppDb. Every change goes
 * through the database, and Reload then rebuilds both _devices and the list box from a fresh
 * GetScaleDevices call, so list entry i always matches _devices[i]. Selecting an entry copies its
 * name, model and note into the edit boxes. The add button calls Save with id 0 and the save
 * button calls it with the selected scale's id.
 */
namespace JalvaTec;

/// <summary>저울 등록·관리 — 저울(장비)마다 이름·모델(CL5500·CL5200·LP-15)·메모. 저울마다 품목표가 따로다.
/// 지우면 그 저울의 품목표도 함께 지운다(되묻는다).</summary>
internal sealed class ScaleDeviceDialog : FitDialogForm
{
    /// <summary>
    /// When true, Delete removes the scale without asking and Tell shows nothing, so tests can
    /// drive Save and Delete headless.
    /// </summary>
    internal static bool SuppressMessagesForTest;
    private readonly AppDb _db;
    private readonly ListBox _list = new() { Dock = DockStyle.Left, Width = 260, IntegralHeight = false };
    private readonly TextBox _name = new() { Width = 260 }, _note = new() { Width = 260 };
    private readonly ComboBox _model = new() { Width = 260 };
    /// <summary>
    /// Replaced on every Reload; Selected indexes into it with the list box's SelectedIndex, so
    /// both must be filled from the same call.
    /// </summary>
    private List<ScaleDevice> _devices = new();

    public ScaleDeviceDialog(AppDb db)
    {
        _db = db;
        Text = "저울 등록·관리";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 320);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        // The model box keeps the default editable style, so a model outside these four can also
        // be typed and saved.
        _model.Items.AddRange(new object[] { "CL5500", "CL5200", "LP-15", "CL3000" });
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        void Row(string label, Control c) { form.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 6, 0) }); form.Controls.Add(c); }
        Row("이름", _name);
        Row("모델", _model);
        Row("메모", _note);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var add = UiHelpers.SoftButton("새로 등록");
        var save = UiHelpers.PrimaryButton("고쳐 저장");
        var del = UiHelpers.OutlineButton("삭제");
        add.Click += (_, _) => Save(0);
        save.Click += (_, _) => { if (Selected is { } d) Save(d.Id); };
        del.Click += (_, _) => Delete();
        buttons.Controls.AddRange(new Control[] { add, save, del });
        // The empty label fills the label column so the button row sits under the input boxes.
        form.Controls.Add(new Label());
        form.Controls.Add(buttons);
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        bottom.Controls.Add(close);
        // The fill panel is added first, so docking places it last and it takes only the space the
        // left list and bottom bar leave.
        Controls.Add(form);
        Controls.Add(_list);
        Controls.Add(bottom);
        CancelButton = close;
        // Reload setting SelectedIndex also fires this, which is how a freshly saved scale's
        // fields reappear in the boxes.
        _list.SelectedIndexChanged += (_, _) =>
        {
            if (Selected is not { } d) return;
            _name.Text = d.Name; _model.Text = d.Model; _note.Text = d.Note;
        };
        Reload(0);
    }

    /// <summary>
    /// The range check covers -1 (nothing selected) and any index past the current _devices.
    /// </summary>
    private ScaleDevice? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _devices.Count ? _devices[_list.SelectedIndex] : null;
    internal IReadOnlyList<ScaleDevice> DevicesForTest => _devices;
    internal void SetForTest(string name, string model, string note) { _name.Text = name; _model.Text = model; _note.Text = note; }
    internal long SaveForTest(long id) => Save(id);

    private void Reload(long select)
    {
        _devices = _db.GetScaleDevices();
        _list.Items.Clear();
        // For example, a scale "Front" with 1234 items shows "Front · 1,234개", and the last-import
        // text is appended only when it is non-empty.
        foreach (var d in _devices) _list.Items.Add($"{d.Name} · {d.PluCount:#,0}개" + (d.LastImport.Length > 0 ? $" · {d.LastImport}" : ""));
        var at = _devices.FindIndex(d => d.Id == select);
        // If the id is not found (always the case for 0), nothing is selected and the edit boxes
        // keep their old text.
        if (at >= 0) _list.SelectedIndex = at;
    }

    private long Save(long id)
    {
        long saved;
        try { saved = _db.SaveScaleDevice(id, _name.Text, _model.Text, _note.Text); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { Tell(ex.Message); return 0; }
        Reload(saved);
        return saved;
    }

    private void Delete()
    {
        if (Selected is not { } d) return;
        if (!SuppressMessagesForTest && MessageBox.Show(this, $"[{d.Name}] 저울과 그 품목표 {d.PluCount:#,0}개를 지울까요?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _db.DeleteScaleDevice(d.Id);
        // Passing 0 leaves the list with no selection after the deleted entry disappears.
        Reload(0);
    }

    private void Tell(string text)
    {
        if (!SuppressMessagesForTest) MessageBox.Show(this, text, Text);
    }
}
