/*
 * Previews a scale item file against one chosen scale's existing table and writes it in on
 * confirmation. The constructor fills the scale combo and selects the scale matching deviceId, or
 * the first one; that selection fires Reload, which runs ScaleCatalog.Preview and fills the grid.
 * ShowSummary recounts statuses and decides whether the apply button is enabled. Apply passes the
 * stored Preview and the deactivate choice to AppDb.ApplyScaleImport, keeps the returned counts in
 * Result and closes with OK.
 */
namespace JalvaTec;

/// <summary>저울 품목표 가져오기 — 어느 저울의 책인지 고르면 새로·바뀜·같음을 미리 보여 주고, [가져오기]로 대장에 넣는다.
/// 파일에 없는 사용 중 코드는 고르면 '사용 중지'로 바꾼다(지우지 않음).</summary>
internal sealed class ScaleImportDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly List<ScaleDevice> _devices;
    private readonly string _fileName;
    /// <summary>
    /// The raw bytes are kept so each change of scale can rerun the preview against that scale's
    /// table.
    /// </summary>
    private readonly byte[] _content;
    private readonly ComboBox _device = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly CheckBox _deactivate = new() { AutoSize = true, Margin = new Padding(12, 6, 0, 0) };
    private readonly Label _summary = new() { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 6, 10, 0), Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold) };
    private readonly DataGridView _grid = UiHelpers.Grid("ScaleImport.preview");
    private readonly Button _apply = UiHelpers.PrimaryButton("가져오기");
    /// <summary>
    /// Null until a scale has been selected; ShowSummary and Apply return early while it is null.
    /// </summary>
    internal ScaleImportPreview? Preview { get; private set; }
    /// <summary>
    /// Set only by Apply; stays null when the dialog is cancelled.
    /// </summary>
    internal (int Added, int SkippedDuplicate, int Deactivated)? Result { get; private set; }

    public ScaleImportDialog(AppDb db, List<ScaleDevice> devices, long deviceId, string fileName, byte[] content)
    {
        _db = db;
        _devices = devices;
        _fileName = fileName;
        _content = content;
        Text = "저울 품목표 가져오기 — " + Path.GetFileName(fileName);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(860, 560);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        foreach (var d in devices) _device.Items.Add(d.Name + (d.Model.Length > 0 ? $" ({d.Model})" : ""));
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 8, 8, 2) };
        top.Controls.AddRange(new Control[] { new Label { Text = "이 품목표는 어느 저울 것인가요?", AutoSize = true, Margin = new Padding(0, 7, 6, 0) }, _device, _deactivate });
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        foreach (var (name, head, w) in new[] { ("Line", "줄", 50), ("Status", "결과", 70), ("Plu", "PLU", 80), ("Name", "품명", 220), ("Section", "부문", 90), ("Unit", "단위", 60), ("Price", "판매가", 80), ("Detail", "설명", 240) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w });
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 6) };
        var cancel = UiHelpers.OutlineButton("취소");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        _apply.Click += (_, _) => Apply();
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(_apply);
        Controls.Add(_grid);
        Controls.Add(_summary);
        Controls.Add(top);
        Controls.Add(bottom);
        CancelButton = cancel;
        // Hooked before the initial SelectedIndex is set below, so that first selection already
        // loads a preview.
        _device.SelectedIndexChanged += (_, _) => Reload();
        _deactivate.CheckedChanged += (_, _) => ShowSummary();
        // A deviceId not in the list gives -1, which Math.Max turns into 0, so the first scale is
        // chosen; with no scales nothing is selected, Reload never runs and apply stays disabled.
        var at = devices.FindIndex(d => d.Id == deviceId);
        if (devices.Count > 0) _device.SelectedIndex = Math.Max(0, at);
        else { _summary.Text = "등록된 저울이 없습니다. [⚖ 저울 등록·관리]에서 먼저 저울을 넣어 주세요."; _apply.Enabled = false; }
    }

    internal void SelectDeviceForTest(int index) => _device.SelectedIndex = index;
    internal void SetDeactivateForTest(bool on) => _deactivate.Checked = on;

    private void Reload()
    {
        // Combo items were added in _devices order, so the combo index maps straight onto
        // _devices.
        var device = _devices[_device.SelectedIndex];
        Preview = ScaleCatalog.Preview(_db, device.Id, _fileName, _content);
        _grid.Rows.Clear();
        // Unchanged rows are left out and the grid is capped at 2000 rows, while the summary still
        // counts every row of the preview.
        foreach (var r in Preview.Rows.Where(r => r.Status != "같음").Take(2000))
        {
            int i = _grid.Rows.Add(r.Line, r.Status, r.Plu, r.Name, r.Section, r.Unit, r.Price, r.Detail);
            // Rows whose Applies is false are drawn in red, showing they will not be written.
            if (!r.Applies) _grid.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(185, 28, 28);
        }
        _deactivate.Text = $"파일에 없는 코드 {Preview.Missing.Count:#,0}개는 사용 중지로";
        // Disabled when the file covers every code in use, since there is nothing to deactivate.
        _deactivate.Enabled = Preview.Missing.Count > 0;
        ShowSummary();
    }

    private void ShowSummary()
    {
        if (Preview is null) return;
        var p = Preview;
        _summary.Text = $"새로 {p.Count("새로"):#,0} · 바뀜 {p.Count("바뀜"):#,0} · 같음 {p.Count("같음"):#,0} · 겹침 {p.Count("겹침"):#,0} · 못 읽음 {p.Count("못 읽음"):#,0}  ({p.EncodingName})"
            + (p.SameFileBefore ? "\n⚠ 이 저울에 똑같은 파일을 가져온 적이 있습니다." : "");
        // Apply needs at least one applying row or a checked deactivation with missing codes; e.g.
        // a file whose rows all fail Applies with the box unchecked leaves the button disabled.
        _apply.Enabled = p.Rows.Any(r => r.Applies) || (_deactivate.Checked && p.Missing.Count > 0);
    }

    /// <summary>
    /// Internal so tests can apply without clicking; it uses whatever preview and checkbox state
    /// are current.
    /// </summary>
    internal void Apply()
    {
        if (Preview is null) return;
        Result = _db.ApplyScaleImport(Preview, _deactivate.Checked);
        DialogResult = DialogResult.OK;
        Close();
    }
}
