/*
 * A dialog that creates, shows and revokes app grants. The list is first filled from the local
 * store without server status, then refilled after the form is shown with device counts and
 * last-use times from the server; a failed fetch only writes to the status line. Selecting a row
 * redraws its QR code. Issuing reloads the list, selects the last row and copies its share text.
 */
namespace JalvaTec;

/// <summary>
/// 직원 등록·앱 권한 — 폰·태블릿에 줄 권한 링크를 만들고(이름·기능 묶음), QR·안내문으로 건네고, 거둔다.
/// 목록은 기기 수와 마지막 접속을 서버에서 받아 함께 보인다.
/// </summary>
internal sealed class AppGrantsForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly Action<string> _openPage;
    private readonly DataGridView _grid = UiHelpers.Grid("AppGrants");
    private readonly TextBox _name = new() { Width = 160, PlaceholderText = "이름 (예: 김기사)" };
    private readonly ComboBox _employee = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    private readonly ComboBox _role = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 170 };
    private readonly CheckedListBox _perms = new() { Height = 110, Width = 360, CheckOnClick = true, IntegralHeight = false };
    private readonly PictureBox _qr = new() { Size = new Size(150, 150), BackColor = Color.White };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.TextSecondary, Padding = new Padding(8, 4, 8, 0) };
    private List<AppGrants.Grant> _grants = [];
    private List<Employee> _employees = [];
    // 권한 목록 칸 순서대로의 기능(보이는 것만). 칸 번호로 기능을 찾는다.
    private readonly AppGrants.Feature[] _shown;

    public AppGrantsForm(AppDb db, Action<string> openPage, long employeeId)
    {
        _db = db;
        _openPage = openPage;
        Text = "📱 직원 등록·앱 권한";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(940, 620);
        Font = UiHelpers.BaseFont;

        _employees = db.GetEmployees(false);
        _employee.Items.Add("(직원 아님)");
        foreach (var e in _employees) _employee.Items.Add(e.Name);
        // Combo index 0 is the not-an-employee entry, so employee i sits at index i+1. FindIndex
        // gives -1 for an absent id, which lands on index 0. Example: the employee at list index 2
        // is selected at combo index 3.
        _employee.SelectedIndex = Math.Max(0, _employees.FindIndex(e => e.Id == employeeId) + 1);
        // Picking an employee overwrites the name box, while picking index 0 keeps whatever name
        // was typed.
        _employee.SelectedIndexChanged += (_, _) => { if (_employee.SelectedIndex > 0) _name.Text = _employees[_employee.SelectedIndex - 1].Name; };
        if (_employee.SelectedIndex > 0) _name.Text = _employees[_employee.SelectedIndex - 1].Name;
        var roles = AppGrants.Roles(db);
        foreach (var r in roles) _role.Items.Add(r.Rname);
        // The role combo is editable, so typed text gives SelectedIndex -1 and leaves the checks
        // alone. The bounds check also covers names that SaveRole appends to Items but not to this
        // roles list.
        _role.SelectedIndexChanged += (_, _) => { if (_role.SelectedIndex >= 0 && _role.SelectedIndex < roles.Count) CheckPerms(roles[_role.SelectedIndex].Perms); };
        // _shown fixes the order of checklist positions, and CheckPerms and CheckedPerms both map
        // a position to a feature through it.
        _shown = AppGrants.Features.Where(f => AppGrants.Visible(db, f.Key)).ToArray();
        foreach (var f in _shown) _perms.Items.Add(f.Name);
        // Starts with the default staff features checked before any role is picked.
        CheckPerms(AppGrants.DefaultStaffPerms(db));

        var add = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10, 8, 10, 4) };
        var who = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        who.Controls.AddRange(new Control[] { new Label { Text = "직원", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _employee, _name,
            new Label { Text = "묶음", AutoSize = true, Margin = new Padding(8, 6, 4, 0) }, _role });
        var issue = UiHelpers.PrimaryButton("＋ 권한 만들기");
        issue.Click += async (_, _) => await IssueAsync();
        var saveRole = UiHelpers.SoftButton("이 묶음 저장");
        saveRole.Click += (_, _) => SaveRole();
        add.Controls.Add(who, 0, 0);
        add.SetColumnSpan(who, 2);
        add.Controls.Add(_perms, 0, 1);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        buttons.Controls.AddRange(new Control[] { issue, saveRole });
        add.Controls.Add(buttons, 1, 1);

        foreach (var (name, text, width) in new[] { ("Name", "이름", 140), ("Perms", "쓸 수 있는 기능", 300), ("Devices", "기기", 50), ("Last", "마지막 접속", 120), ("Created", "만든 때", 120) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width });
        _grid.Columns["Perms"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.SelectionChanged += (_, _) => ShowQr();
        var side = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 180, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
        var copy = UiHelpers.SoftButton("📋 안내문 복사");
        copy.Click += (_, _) => CopyShare();
        var revoke = UiHelpers.SoftButton("🚫 권한 거두기");
        revoke.Click += async (_, _) => await RevokeAsync();
        var delivery = UiHelpers.SoftButton("🚚 배송 담당자");
        delivery.Click += (_, _) => { Close(); _openPage(DeliveryLink.PageKey); };
        side.Controls.AddRange(new Control[] { _qr, copy, revoke, delivery });
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 4, 8, 4) };
        bottom.Controls.Add(close);
        Controls.Add(_grid);
        Controls.Add(side);
        Controls.Add(add);
        Controls.Add(_status);
        Controls.Add(bottom);
        CancelButton = close;
        // Filled without server status, so the device and last-use columns stay blank until
        // RefreshStatusAsync runs on Shown.
        Reload(null);
        Shown += async (_, _) => await RefreshStatusAsync();
    }

    private void CheckPerms(IEnumerable<string> keys)
    {
        // Every visible item is set, so items whose key is missing get unchecked; keys for
        // features not shown are ignored.
        for (int i = 0; i < _shown.Length; i++) _perms.SetItemChecked(i, keys.Contains(_shown[i].Key));
    }

    private string[] CheckedPerms()
    {
        return _perms.CheckedIndices.Cast<int>().Select(i => _shown[i].Key).ToArray();
    }

    private void Reload(Dictionary<string, (int Devices, DateTime? LastUsed, string Kind)>? status)
    {
        _grants = AppGrants.Load(_db);
        _grid.Rows.Clear();
        foreach (var g in _grants)
        {
            var s = status?.GetValueOrDefault(g.Gid);
            // Each row's Tag keeps its grant so Selected can read it back. A grant that is absent
            // from the status map gets blank device and last-use cells. Rows.Add returns the index
            // of the new row.
            _grid.Rows[_grid.Rows.Add(g.Name, AppGrants.PermText(g.Perms), s?.Devices.ToString() ?? "", s?.LastUsed?.ToString("MM-dd HH:mm") ?? "", g.Created)].Tag = g;
        }
        ShowQr();
    }

    private AppGrants.Grant? Selected => _grid.CurrentRow?.Tag as AppGrants.Grant;

    private void ShowQr()
    {
        // The old bitmap is detached before it is disposed, so the box never holds a disposed
        // image. With no selection the box stays empty.
        var old = _qr.Image;
        _qr.Image = null;
        old?.Dispose();
        if (Selected is not { } g) return;
        var bmp = new Bitmap(_qr.Width, _qr.Height);
        // A 4-pixel white margin on each side: in the 150×150 box the code is drawn in a 142×142
        // area.
        using (var gr = Graphics.FromImage(bmp)) { gr.Clear(Color.White); QrRender.Draw(gr, new Rectangle(4, 4, bmp.Width - 8, bmp.Height - 8), AppGrants.QrLink(_db, g)); }
        _qr.Image = bmp;
    }

    private async Task RefreshStatusAsync()
    {
        // Only these three exception types are caught and shown in the status line; any other
        // exception leaves the event handler.
        try { Reload(await AppGrants.StatusAsync(_db)); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { _status.Text = "접속 현황을 받지 못했습니다 — " + ex.Message; }
    }

    private async Task IssueAsync()
    {
        var employeeId = _employee.SelectedIndex > 0 ? _employees[_employee.SelectedIndex - 1].Id : 0;
        try
        {
            var g = await AppGrants.IssueAsync(_db, _name.Text, employeeId, CheckedPerms());
            Reload(null);
            // Selects the last row on the expectation that the new grant loads last, as IssueAsync
            // appends it with Add.
            _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
            CopyShare();
            _status.Text = $"✔ {g.Name} 권한을 만들고 안내문을 복사했습니다 — 카톡·문자로 보내세요.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { _status.Text = ex.Message; }
    }

    private async Task RevokeAsync()
    {
        if (Selected is not { } g) return;
        if (MessageBox.Show(this, $"{g.Name}의 앱 권한을 거둘까요? 그 폰·태블릿은 더 열리지 않습니다.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list is reloaded without status, so device counts stay blank after a revoke until
        // the dialog is opened again.
        try { await AppGrants.RevokeAsync(_db, g); Reload(null); _status.Text = $"{g.Name} 권한을 거뒀습니다."; }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { _status.Text = ex.Message; }
    }

    private void CopyShare()
    {
        if (Selected is not { } g) return;
        // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, for
        // example while another process holds it; that case goes to the status line.
        try { Clipboard.SetText(AppGrants.ShareText(_db, g)); _status.Text = "안내문을 복사했습니다."; }
        catch (System.Runtime.InteropServices.ExternalException) { _status.Text = "클립보드를 쓸 수 없습니다."; }
    }

    private void SaveRole()
    {
        var name = _role.Text.Trim();
        if (name.Length == 0) { _status.Text = "묶음 칸에 저장할 이름을 적으세요."; return; }
        AppGrants.AddRole(_db, name, CheckedPerms());
        // The new name is only added to the combo Items, not to the roles list the constructor
        // captured, so choosing it does not change the checks until the dialog is reopened.
        if (!_role.Items.Contains(name)) _role.Items.Add(name);
        _status.Text = $"'{name}' 묶음을 저장했습니다.";
    }
}
