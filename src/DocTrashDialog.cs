/*
 * Lists deleted cabinet documents in a multi-select grid and restores the selected ones through
 * the database, then reloads the list. Each row's Tag holds its MeatDocument, so the restore
 * handler can take the id from the row.
 */
#nullable enable
using static JalvaTec.UiTheme;

namespace JalvaTec;

/// <summary>서류함 휴지통 — 지워진 서류를 골라 복원.</summary>
internal sealed class DocTrashDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly DataGridView _grid = UiHelpers.Grid("DocTrash");

    public DocTrashDialog(AppDb db)
    {
        _db = db;
        Text = "서류함 휴지통 — 복원할 수 있어요"; Font = F(11);
        StartPosition = FormStartPosition.CenterParent; Size = new Size(1000, 560);
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            Padding = new Padding(14)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(panel);

        panel.Controls.Add(new Label
        {
            Text = "삭제한 서류의 파일은 장부 폴더의 휴지통에 그대로 남아 있습니다. 고르고 [♻ 복원하기]를 누르세요.",
            AutoSize = true, Padding = new Padding(0, 0, 0, 8)
        }, 0, 0);
        // Columns are added by name in this order, and Fill passes its cell values in the same
        // order.
        foreach (var (name, head) in new[] { ("Folder", "철"), ("Title", "제목"), ("Date", "날짜"),
            ("Deleted", "삭제일시"), ("Orig", "원래 파일") })
            _grid.Columns.Add(name, head);
        _grid.MultiSelect = true;
        GridLayoutKit.Apply(_grid, "DocTrash",
            widths: new Dictionary<string, int>
            {
                ["Folder"] = 170, ["Title"] = 260, ["Date"] = 100, ["Deleted"] = 150, ["Orig"] = 260
            });
        panel.Controls.Add(_grid, 0, 1);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var restore = UiHelpers.PrimaryButton("♻ 복원");
        restore.Click += (_, _) =>
        {
            try
            {
                // Restores the selected rows one at a time. If one throws a caught type, the
                // earlier ones stay restored, the message is shown and Fill is skipped, so the
                // grid keeps listing them. Other exception types are not caught here.
                foreach (DataGridViewRow r in _grid.SelectedRows)
                    if (r.Tag is MeatDocument d) _db.RestoreDocument(d.Id);
                Fill();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        bar.Controls.AddRange(new Control[] { restore, close });
        panel.Controls.Add(bar, 0, 2);
        CancelButton = close;

        Fill();
    }

    /// <summary>
    /// Clears and rebuilds the grid. Folders are read first so each document's folder label can be
    /// resolved through DocCabinet.FolderOf. Rows are ordered by the DeletedAt text in descending
    /// ordinal order.
    /// </summary>
    private void Fill()
    {
        var folders = _db.GetDocFolders();
        _grid.Rows.Clear();
        foreach (var d in _db.GetCabinetDocuments(true).OrderByDescending(d => d.DeletedAt, StringComparer.Ordinal))
        {
            var f = folders.FirstOrDefault(f => f.Key == DocCabinet.FolderOf(d, folders));
            // When no folder matches, the document's Kind is shown in place of a folder label.
            var i = _grid.Rows.Add(f == null ? d.Kind : f.Icon + " " + f.Name, d.Title, d.Date, d.DeletedAt, d.OrigName);
            _grid.Rows[i].Tag = d;
        }
    }

    internal int RowCountForTest => _grid.Rows.Count;
}
