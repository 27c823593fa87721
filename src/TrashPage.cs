/*
 * Lists deleted statements, partners and scan items from AppDb's trash and lets the user restore
 * or permanently delete the selected rows. Every load first purges rows older than KeepDays and
 * then re-reads the list, and a load runs on construction, on each activation and after each
 * restore or delete. Another screen can put a page key and label in PendingBack before opening
 * this page; the next construction or activation consumes it and shows a back button that reopens
 * that page.
 */
namespace JalvaTec;

/// <summary>
/// 휴지통 — 지운 전표·거래처·스캔 건을 30일 보관한다. 골라서 되살리거나 영구 삭제하고,
/// 열 때마다 보관 기간이 지난 것은 비운다.
/// </summary>
internal sealed class TrashPage : UserControl, IPageActivated
{
    /// <summary>
    /// One value drives the purge age, the remaining-days column and the toolbar and status texts.
    /// </summary>
    internal const int KeepDays = 30;

    /// <summary>다른 화면에서 「휴지통」으로 올 때 돌아갈 곳(화면 키, 이름). 한 번 쓰면 비운다.</summary>
    internal static (string Page, string Label)? PendingBack;

    private readonly AppDb _db;
    private readonly Action<string>? _openPage;
    private readonly DataGridView _grid = UiHelpers.MakeGrid(
        ("Id", "번호", 60, DataGridViewContentAlignment.MiddleCenter),
        ("DeletedAt", "지운 때", 150, DataGridViewContentAlignment.MiddleCenter),
        ("What", "구분", 90, DataGridViewContentAlignment.MiddleCenter),
        ("TxDate", "거래일", 100, DataGridViewContentAlignment.MiddleCenter),
        ("Partner", "거래처", 200, null),
        ("Total", "금액", 120, DataGridViewContentAlignment.MiddleRight),
        ("Left", "남은 보관", 90, DataGridViewContentAlignment.MiddleCenter));
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 30, Font = UiHelpers.SummaryFont, ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 4, 0, 0) };
    private readonly Button _back = UiHelpers.ToolbarButton("◀ 돌아가기");
    /// <summary>
    /// Kept after PendingBack is cleared, so the back button keeps working on later visits until a
    /// new request replaces it.
    /// </summary>
    private (string Page, string Label)? _backTo;
    private List<TrashTransaction> _items = [];

    public TrashPage(AppDb db, Action<string>? openPage)
    {
        _db = db;
        _openPage = openPage;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        // The hidden Id column is the key Selected reads to map grid rows back to _items.
        _grid.Columns["Id"].Visible = false;
        _grid.Columns["Partner"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.MultiSelect = true;
        _grid.Dock = DockStyle.Fill;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 4, 6, 4) };
        bar.Controls.Add(_back);
        _back.Visible = false;
        _back.Click += (_, _) => { if (_backTo is { } to) _openPage?.Invoke(to.Page); };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🗑 휴지통", $"지운 전표·거래처·스캔 건을 {KeepDays}일 보관합니다. 골라서 되살리거나 영구 삭제할 수 있습니다."));
        var restore = UiHelpers.ToolbarPrimaryButton("↩ 되살리기");
        restore.Click += (_, _) => RestoreSelected();
        var delete = UiHelpers.ToolbarButton("영구 삭제");
        delete.Click += (_, _) => DeleteSelected();
        var refresh = UiHelpers.ToolbarButton("새로고침");
        refresh.Click += (_, _) => LoadRows();
        bar.Controls.AddRange([restore, delete, refresh]);
        // RowIndex >= 0 leaves out the header row, so only a double-click on a data row restores.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) RestoreSelected(); };

        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(bar);
        TakePendingBack();
        LoadRows();
    }

    public void OnActivated()
    {
        TakePendingBack();
        LoadRows();
    }

    private void TakePendingBack()
    {
        // PendingBack is read once and then cleared. With no new request, the earlier back target
        // and its button stay as they were.
        if (PendingBack is not { } back) return;
        PendingBack = null;
        _backTo = back;
        _back.Text = "◀ " + back.Label;
        _back.Visible = true;
    }

    internal DataGridView GridForTest => _grid;
    internal Func<string, bool>? ConfirmForTest;

    /// <summary>보관 기간이 지난 것을 비운 뒤 남은 것을 최근 지운 순으로 채운다.</summary>
    internal void LoadRows()
    {
        // Purging before reading keeps expired rows off the grid, and the purged count goes into
        // the status line.
        int purged = _db.PurgeOldTrash(KeepDays);
        _items = _db.GetTrashTransactions();
        _grid.Rows.Clear();
        foreach (var t in _items)
        {
            // A DeletedAt that cannot be parsed counts as deleted now, so the row shows the full
            // KeepDays left.
            var deleted = DateTime.TryParse(t.DeletedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.Now;
            // Calendar days are counted. A row deleted three days before today shows 30 - 3 = 27.
            // Anything older clamps to 0.
            int left = Math.Max(0, KeepDays - (DateTime.Today - deleted.Date).Days);
            _grid.Rows.Add(t.Id, t.DeletedAt, WhatOf(t), t.TxDate, t.PartnerName, t.Total == 0 ? "" : UiHelpers.Money(t.Total), $"{left}일");
        }
        _status.Text = $"휴지통 {_items.Count}건" + (purged > 0 ? $" · 보관 기간({KeepDays}일)이 지난 {purged}건을 비웠습니다" : "");
    }

    /// <summary>휴지통 줄의 구분: 거래처, 스캔 건, 매출·매입 전표.</summary>
    internal static string WhatOf(TrashTransaction t) =>
        AppDb.IsPartnerTrash(t) ? "거래처"
        : AppDb.IsScanTrash(t) ? "스캔 건"
        : t.Kind == nameof(TransactionKind.Sale) ? "매출 전표"
        : t.Kind == nameof(TransactionKind.Purchase) ? "매입 전표" : t.Kind;

    private List<TrashTransaction> Selected()
    {
        // CurrentRow is added so the focused row counts even with nothing selected. OfType drops a
        // null CurrentRow, and the set removes the duplicate when that row is also selected.
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Append(_grid.CurrentRow).OfType<DataGridViewRow>()
            .Select(r => r.Cells["Id"].Value).OfType<long>().ToHashSet();
        return _items.Where(t => ids.Contains(t.Id)).ToList();
    }

    /// <summary>
    /// When a test sets ConfirmForTest, it answers in place of the message box.
    /// </summary>
    private bool Confirm(string text) =>
        ConfirmForTest?.Invoke(text) ?? MessageBox.Show(this, text, "휴지통", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    internal void RestoreSelected()
    {
        var picked = Selected();
        if (picked.Count == 0) { MessageBox.Show(this, "되살릴 줄을 고르세요.", "휴지통"); return; }
        if (!Confirm($"{picked.Count}건을 되살릴까요?")) return;
        var failed = new List<string>();
        // Each row is restored on its own, so one failure does not stop the rest. The failures are
        // listed afterwards.
        foreach (var t in picked)
        {
            try { _db.RestoreTrashTransaction(t); }
            catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException or ReadOnlyModeException)
            {
                failed.Add($"{t.PartnerName}: {ex.Message}");
            }
        }
        // Reloading before the message makes the grid show whatever did get restored.
        LoadRows();
        if (failed.Count > 0)
            MessageBox.Show(this, "되살리지 못한 건이 있습니다.\n" + string.Join("\n", failed), "휴지통");
        else
            UiHelpers.ShowToast(this, $"{picked.Count}건을 되살렸습니다.");
    }

    internal void DeleteSelected()
    {
        var picked = Selected();
        if (picked.Count == 0) { MessageBox.Show(this, "영구 삭제할 줄을 고르세요.", "휴지통"); return; }
        if (!Confirm($"{picked.Count}건을 영구 삭제할까요? 다시 되살릴 수 없습니다.")) return;
        foreach (var t in picked) _db.DeleteTrashTransaction(t.Id);
        LoadRows();
    }
}
