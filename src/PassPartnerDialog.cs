/*
 * Lists store partners with their trade type and flags missing fields, saves a newly picked trade
 * type straight to the partner, and writes the checked partners to a spreadsheet for bulk
 * registration. Reload fills the grid from PassPartnerExport.Candidates and stores each Partner in
 * its row's Tag. SaveType and Build both read that Tag. SaveType runs as soon as a type is picked,
 * so Build re-reads trade types from the database rather than from the grid.
 */
namespace JalvaTec;

/// <summary>
/// 유통이력 거래처 등록파일 — 신고에 쓰는 점포 거래처와 그 업체유형을 보여 주고(빠진 칸 표시), 체크한 거래처로
/// 사이트 일괄 등록용 엑셀을 만든다. 바꾼 업체유형은 거래처에 저장된다.
/// </summary>
internal sealed class PassPartnerDialog : FitDialogForm
{
    private readonly AppDb _db;
    /// <summary>
    /// Each row's Tag holds its Partner, and the hidden state of the Sel checkbox decides what
    /// Build exports.
    /// </summary>
    private readonly DataGridView _grid = UiHelpers.Grid("PassPartners");
    /// <summary>
    /// Toggling this widens or narrows the candidate list through Reload.
    /// </summary>
    private readonly CheckBox _all = new() { Text = "점포 거래처 전체 보기", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(8, 6, 0, 0), ForeColor = UiTheme.TextSecondary };

    public PassPartnerDialog(AppDb db)
    {
        _db = db;
        Text = "유통이력 거래처 등록파일";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 620);
        Font = UiHelpers.BaseFont;

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "넣기", Width = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "상호", ReadOnly = true, Width = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Biz", HeaderText = "사업자번호", ReadOnly = true, Width = 120 });
        var type = new DataGridViewComboBoxColumn { Name = "Type", HeaderText = "업체유형", Width = 160, FlatStyle = FlatStyle.Flat };
        // The blank item lets a partner with no saved type, or a type not in AllTradeTypes, show
        // an empty cell instead of an invalid combo value.
        type.Items.Add("");
        type.Items.AddRange(PassService.AllTradeTypes.Cast<object>().ToArray());
        _grid.Columns.Add(type);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Address", HeaderText = "주소", ReadOnly = true, Width = 260 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Missing", HeaderText = "빠진 칸", ReadOnly = true, Width = 160 });
        // Commits a combo or checkbox edit at once, so CellValueChanged fires when a value is
        // picked rather than when the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Only the Type column saves; ticking Sel changes nothing in the database, and header
        // events with RowIndex -1 are ignored.
        _grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Type") SaveType(_grid.Rows[e.RowIndex]); };
        // Any leftover cell value the combo cannot show is swallowed instead of raising an
        // exception dialog.
        _grid.DataError += (_, e) => e.ThrowException = false;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        _all.CheckedChanged += (_, _) => Reload();
        top.Controls.Add(_all);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var close = UiHelpers.OutlineButton("닫기");
        // Together with CancelButton below, this lets both the button and Esc close the dialog.
        close.DialogResult = DialogResult.Cancel;
        var build = UiHelpers.PrimaryButton("체크한 거래처로 엑셀 만들기");
        build.Click += (_, _) => Build();
        bottom.Controls.AddRange(new Control[] { close, build });

        // The grid is added first so it fills whatever space is left. Docked controls added later
        // are laid out further out, so the status line sits below the button bar and the top panel
        // above the help label.
        Controls.Add(_grid);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 0), ForeColor = UiTheme.TextSecondary,
            Text = "사이트의 [거래처 일괄등록]에 올릴 파일입니다. 업체유형을 고르면 거래처에 저장됩니다. 빠진 칸이 있는 거래처는 거래처 관리에서 채운 뒤 넣으세요." });
        Controls.Add(top);
        Controls.Add(bottom);
        Controls.Add(_status);
        CancelButton = close;
        Reload();
    }

    private void Reload()
    {
        _grid.Rows.Clear();
        foreach (var p in PassPartnerExport.Candidates(_db, _all.Checked))
        {
            // A stored type outside AllTradeTypes is shown as blank, though it still counts toward
            // MissingFields.
            var trade = _db.GetPartnerPassTradeType(p.Id);
            var missing = PassPartnerExport.MissingFields(p, trade);
            // A row starts checked only when nothing is missing. A partner with one missing field
            // starts unchecked and shows that field in red.
            var i = _grid.Rows.Add(missing.Count == 0, p.Name, InputFormat.BusinessNumber(p.BusinessNumber),
                PassService.AllTradeTypes.Contains(trade) ? trade : "", PassPartnerExport.FullAddress(p), string.Join(", ", missing));
            _grid.Rows[i].Tag = p;
            if (missing.Count > 0) _grid.Rows[i].Cells["Missing"].Style.ForeColor = UiTheme.DangerDark;
        }
        _status.Text = $"거래처 {_grid.Rows.Count}곳";
    }

    private void SaveType(DataGridViewRow row)
    {
        if (row.Tag is not Partner p) return;
        // A cleared combo gives null, which becomes "" and is saved, so choosing the blank item
        // erases the stored type.
        var trade = Convert.ToString(row.Cells["Type"].Value) ?? "";
        _db.SetPartnerPassTradeType(p.Id, trade);
        var missing = PassPartnerExport.MissingFields(p, trade);
        row.Cells["Missing"].Value = string.Join(", ", missing);
        row.Cells["Missing"].Style.ForeColor = missing.Count > 0 ? UiTheme.DangerDark : UiTheme.TextSecondary;
    }

    private void Build()
    {
        // Ends an in-progress checkbox edit so its value is counted below.
        _grid.EndEdit();
        // Unticked cells may hold false or null; only a boxed true is picked.
        var picked = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["Sel"].Value is true).Select(r => (Partner)r.Tag!).ToList();
        if (picked.Count == 0) { _status.Text = "넣을 거래처를 체크하세요."; return; }
        var incomplete = picked.Where(p => PassPartnerExport.MissingFields(p, _db.GetPartnerPassTradeType(p.Id)).Count > 0).ToList();
        // Incomplete partners, listed by their first five names, are exported only after the user
        // answers Yes.
        if (incomplete.Count > 0 && MessageBox.Show(this,
                $"빠진 칸이 있는 거래처 {incomplete.Count}곳({string.Join(", ", incomplete.Take(5).Select(p => p.Name))})도 넣을까요?\n사이트에서 오류가 날 수 있습니다.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Files go into a per-month folder under the ledger directory, named by today's year and
        // month in invariant form, for example 2025-03.
        var dir = Path.Combine(AppPaths.LedgerDir, "유통이력신고", DateTime.Today.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
        var result = PassPartnerExport.Build(_db, picked, dir);
        _status.Text = $"✅ 거래처 {result.RowCount}곳을 파일로 만들었습니다: {result.FilePath}";
        // A clipboard failure is ignored so the file is still reported as made.
        try { Clipboard.SetText(result.FilePath); } catch (Exception) { }
        MessageBox.Show(this, $"거래처 {result.RowCount}곳을 파일로 만들었습니다(파일 위치는 복사해 두었습니다).\n{result.FilePath}\n\n사이트 [거래처 일괄등록]에서 이 파일을 올리세요.", Text);
    }
}
