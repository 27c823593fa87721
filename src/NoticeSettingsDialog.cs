/*
 * Shows a modal grid for editing a list of notice settings: a visibility checkbox, a read-only
 * title and a background-colour combo per row. Populate rebuilds the grid from the list, and
 * SyncBack copies checkbox and colour cells back into the list by row index. Row moves and reset
 * change the list directly and then repopulate, so the list alone holds the order. Colour keys
 * become combo labels through rsr and turn back into keys through rss. Show returns true only when
 * Save is pressed, but moves and resets have already changed the list by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace JalvaTec;

/// <summary>
/// 대시보드 알림판 항목의 보이기·순서·바탕색을 고르는 대화상자.
/// </summary>
internal static class NoticeSettingsDialog
{
    public static bool Show(IWin32Window? owner, List<DashboardNoticeRow.NoticeSetting> list)
    {
        // Declared outside the try so the finally block disposes the form even if building it
        // throws.
        Form? dlg = null;
        try
        {
            dlg = new Form
            {
                Text = "알림판 설정 — 보이기·순서·바탕색",
                Size = new Size(620, 500), MinimumSize = new Size(520, 420),
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, Font = UiHelpers.BaseFont,
                BackColor = UiTheme.PanelBg, ShowInTaskbar = false
            };
            var grid = UiHelpers.Grid();
            grid.ReadOnly = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.RowTemplate.Height = 34;
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Show", HeaderText = "보이기", Width = 64 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = "알림판 항목", Width = 230, ReadOnly = true });
            var colorCol = new DataGridViewComboBoxColumn
            {
                Name = "Color", HeaderText = "바탕색", Width = 170,
                FlatStyle = FlatStyle.Flat
            };
            // The combo holds labels, not keys, so colour cells store labels and rss must turn
            // them back into keys.
            colorCol.Items.AddRange(DashboardNoticeRow.Colors.Select(c => (object)c.Label).ToArray());
            grid.Columns.Add(colorCol);
            // With sorting disabled, grid row i always matches list[i], which SyncBack and MoveRow
            // depend on.
            foreach (DataGridViewColumn col in grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;

            void Populate(int select)
            {
                grid.Rows.Clear();
                foreach (var s in list)
                {
                    // rsr turns the stored key into a label; a key with no match shows the first
                    // colour's label.
                    int gi = grid.Rows.Add(s.Visible, s.Title, rsr(s.Color));
                    var shade = DashboardNoticeRow.Colors.FirstOrDefault(c => c.Value == s.Color);
                    // No match gives a default entry whose Value is null, and an entry with an
                    // empty Value also leaves the cell unpainted.
                    if (!string.IsNullOrEmpty(shade.Value))
                        grid.Rows[gi].Cells["Color"].Style.BackColor = shade.Color;
                }
                // On an empty list, or an out-of-range index, no current cell is set.
                if (select >= 0 && select < grid.Rows.Count)
                    grid.CurrentCell = grid.Rows[select].Cells["Title"];
            }
            void SyncBack()
            {
                grid.EndEdit();   // 편집 중인 셀 확정
                // Bounded by both counts so a row/list mismatch cannot index past either.
                for (int i = 0; i < list.Count && i < grid.Rows.Count; i++)
                {
                    // A null or unchecked cell value both count as hidden.
                    list[i].Visible = grid.Rows[i].Cells["Show"].Value is true;
                    list[i].Color = rss(grid.Rows[i].Cells["Color"].Value);
                }
            }
            // 콤보 선택을 곧바로 색으로 — 전체 재구성 없이 해당 셀만 칠한다.
            grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                // Commits at once so CellValueChanged fires when the combo choice is made, not
                // when the cell loses focus.
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += (_, e) =>
            {
                // Header events have RowIndex -1 and are ignored, as are edits to any other
                // column.
                if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Color") return;
                var sh = DashboardNoticeRow.Colors.FirstOrDefault(
                    c => c.Label == Convert.ToString(grid.Rows[e.RowIndex].Cells["Color"].Value));
                grid.Rows[e.RowIndex].Cells["Color"].Style.BackColor =
                    string.IsNullOrEmpty(sh.Value) ? Color.Empty : sh.Color;
            };
            // Stops grid value errors, such as a cell value missing from the combo items, from
            // raising exceptions.
            grid.DataError += (_, e) => e.ThrowException = false;
            void MoveRow(int dir)
            {
                // Saves pending grid edits into the list first, because Populate discards the grid
                // rows.
                SyncBack();
                // With row 2 selected and ▲ pressed, to is 1, so list[1] and list[2] swap and row
                // 1 stays selected; ▲ on row 0 gives -1 and does nothing.
                int cur = grid.CurrentCell?.RowIndex ?? -1, to = cur + dir;
                if (cur < 0 || to < 0 || to >= list.Count) return;
                (list[cur], list[to]) = (list[to], list[cur]);
                Populate(to);
            }
            var side = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, Width = 120, FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(8, 0, 0, 0)
            };
            var bUp = UiHelpers.SoftButton("▲ 위로"); bUp.Click += (_, _) => MoveRow(-1);
            var bDown = UiHelpers.SoftButton("▼ 아래로"); bDown.Click += (_, _) => MoveRow(1);
            var bReset = UiHelpers.SoftButton("초기화");
            bReset.Click += (_, _) =>
            {
                list.Sort((d, e) => DefaultRank(d.No).CompareTo(DefaultRank(e.No)));
                // Empty colour key, which rss also returns for unmatched labels.
                foreach (var s in list) { s.Visible = true; s.Color = ""; }
                Populate(0);
            };
            foreach (var b in new[] { bUp, bDown, bReset }) { b.Width = 104; side.Controls.Add(b); }
            var note = new Label
            {
                Dock = DockStyle.Top, Height = 46, ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(2, 4, 2, 0),
                Text = "보이기를 끄면 대시보드에서 숨깁니다. 행을 고르고 ▲▼로 순서를 바꿉니다.\n" +
                       "바탕색 '자동'은 처리할 일이 있으면 색이 바뀌는 기본 모양입니다."
            };
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(4)
            };
            var bSave = UiHelpers.PrimaryButton("저장");
            bSave.Click += (_, _) => { SyncBack(); dlg.DialogResult = DialogResult.OK; dlg.Close(); };
            // Closing without a DialogResult makes ShowDialog return Cancel, so Show returns
            // false.
            var bCancel = UiHelpers.SoftButton("취소"); bCancel.Click += (_, _) => dlg.Close();
            buttons.Controls.AddRange(new Control[] { bSave, bCancel });

            var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 6) };
            gridHost.Controls.Add(grid);
            gridHost.Controls.Add(side);              // Fill보다 나중에 추가해야 겹치지 않는다
            dlg.Controls.Add(gridHost);
            dlg.Controls.Add(note);
            dlg.Controls.Add(buttons);

            Populate(0);
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }
        finally { dlg?.Dispose(); }
    }

    // 기본 순서 — 명시적 지정값은 0~6, 그 외 항목은 99 뒤에(원래 알림판 순서)
    private static int DefaultRank(int no)
    {
        // No 6 ranks 0 and No 4 ranks 6; any other No, such as 10, ranks 99 + 10 = 109 and sorts
        // after them in ascending No.
        int i = Array.IndexOf(new[] { 6, 0, 1, 2, 3, 5, 4 }, no);
        return i < 0 ? 99 + no : i;
    }

    /// <summary>
    /// A key with no match gives a default entry with a null Label, so the first colour's label is
    /// used.
    /// </summary>
    internal static string rsr(string key) =>
        DashboardNoticeRow.Colors.FirstOrDefault(c => c.Value == key).Label ?? DashboardNoticeRow.Colors[0].Label;

    /// <summary>
    /// A label with no match, including null, maps to the empty key.
    /// </summary>
    internal static string rss(object? label) =>
        DashboardNoticeRow.Colors.FirstOrDefault(c => c.Label == Convert.ToString(label)).Value ?? "";
}
