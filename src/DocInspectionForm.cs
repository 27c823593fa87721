/*
 * Shows a large, scrollable grid of tiles, one for each entry that DocCabinet.EssentialSet returns
 * for the cabinet's documents, today's date and the two check boxes. Tiles that have a document
 * can be clicked to open a full-screen viewer. The print and PDF buttons act on the same list of
 * documents. Reload rebuilds every tile and bumps a generation counter, which background thumbnail
 * work checks so it drops results from an earlier reload. Button handlers turn a fixed set of
 * exception types into a warning box, so PrintAll and PdfAll report an empty list by throwing.
 * MeatDocumentExt tests a document's folder key.
 */
using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>서류함에서 점검 때 보여 줄 서류를 한 화면에 크게 모아 보인다. 각 서류에는 그 서류가 속한 묶음의 색을 함께 표시한다.
/// 칸을 누르면 크게 보고, 선택한 서류를 한꺼번에 인쇄하거나 한 PDF로 묶어 저장한다.</summary>
internal sealed class DocInspectionForm : Form
{
    private readonly AppDb _db;
    /// <summary>
    /// Counts reloads. LoadThumbs captures this value and compares it in the background loop and
    /// again on the UI thread, so thumbnails from a superseded reload are never assigned.
    /// </summary>
    private int _generation;

    /// <summary>자동 시험 모드 — 버튼 동작이 실패해도 경고 대화상자를 띄우지 않아 자동 시험이 멈추지 않게 한다. 실제 운영에서는 항상 거짓.</summary>
    internal static bool SuppressMessagesForTest;
    private readonly FlowLayoutPanel _tiles = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        BackColor = Color.FromArgb(15, 23, 42),
        Padding = new Padding(18),
    };

    private readonly CheckBox _bank = new()
    {
        Text = "통장사본도 보이기",
        AutoSize = true,
        ForeColor = Color.White,
        Font = new Font("맑은 고딕", 12.5f),
        Margin = new Padding(14, 16, 6, 0),
    };

    private readonly CheckBox _others = new()
    {
        Text = "통신판매·이력추적 등록증도",
        AutoSize = true,
        ForeColor = Color.White,
        Font = new Font("맑은 고딕", 12.5f),
        Margin = new Padding(8, 16, 6, 0),
    };

    public DocInspectionForm(AppDb db, bool fullScreen = true)
    {
        _db = db;
        Text = "제출 서류 한눈에 — 바로장부 서류함";
        BackColor = Color.FromArgb(15, 23, 42);
        KeyPreview = true;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1400, 900);
        if (fullScreen) WindowState = FormWindowState.Maximized;

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            BackColor = Color.FromArgb(30, 41, 59),
            Padding = new Padding(10, 6, 10, 8),
        };
        var company = db.GetSetting("company.name", "").Trim();
        top.Controls.Add(new Label
        {
            Text = "🏛 점검 서류" + (company.Length > 0 ? " — " + company : ""),
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 20f, FontStyle.Bold),
            Margin = new Padding(6, 8, 18, 0),
        });
        top.Controls.Add(Btn("🖨 선택 항목 일괄 인쇄", Color.FromArgb(37, 99, 235), PrintAll));
        top.Controls.Add(Btn("📄 한 PDF로", Color.FromArgb(22, 163, 74), PdfAll));
        top.Controls.Add(Btn("✕ 닫기", Color.FromArgb(185, 28, 28), Close));
        top.Controls.Add(_bank);
        top.Controls.Add(_others);

        _bank.CheckedChanged += (_, _) => Reload();
        _others.CheckedChanged += (_, _) => Reload();

        Controls.Add(_tiles);
        Controls.Add(new Label
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            Text = "칸을 누르면 크게 봅니다(화면 가득) · 빨간 글씨는 확인할 것 · Esc 닫기",
            ForeColor = Color.FromArgb(203, 213, 225),
            BackColor = Color.FromArgb(30, 41, 59),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            Font = new Font("맑은 고딕", 12f),
        });
        Controls.Add(top);
        Reload();
    }

    /// <summary>Esc = <see cref="Form.Close"/>.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Recomputed on each access from _set in tile order, skipping tiles with no document. The
    /// index a tile captures in Reload is a position in this list, and Open and DocViewerForm use
    /// that same position.
    /// </summary>
    private List<MeatDocument> Docs => [.. _set.Select(t => t.Doc).OfType<MeatDocument>()];
    private List<EssentialTile> _set = [];
    private readonly List<PictureBox> _pics = [];

    private void Reload()
    {
        _generation++;
        // The set depends on today's date and both check states, so ticking either box changes
        // which tiles appear.
        _set = DocCabinet.EssentialSet(_db.GetCabinetDocuments(), DateTime.Today, _bank.Checked, _others.Checked);
        // Copies the controls with ToList first, because removing items from the live collection
        // while enumerating it would change it during iteration.
        foreach (Control c in _tiles.Controls.Cast<Control>().ToList())
        {
            _tiles.Controls.Remove(c);
            c.Dispose();
        }
        // Keeps _pics limited to the current tiles, so LoadThumbs never touches disposed picture
        // boxes.
        _pics.Clear();

        var folders = _db.GetDocFolders();
        foreach (var tile in _set)
        {
            // The folder is matched on the tile's group key; when no folder matches, the colour
            // strip falls back to SlateGray.
            var folder = folders.FirstOrDefault(f => f.Key == tile.Group);
            // A tile without a document gets a dark red background and the default cursor, and no
            // click handler is attached to it.
            var node = new Panel
            {
                Size = new Size(310, 450),
                Margin = new Padding(10),
                BackColor = tile.Doc == null ? Color.FromArgb(51, 27, 27) : Color.White,
                Cursor = tile.Doc == null ? Cursors.Default : Cursors.Hand,
            };
            var strip = new Panel
            {
                Dock = DockStyle.Top,
                Height = 8,
                BackColor = folder == null ? Color.SlateGray : DocCabinet.ColorOf(folder),
            };
            var pic = new PictureBox
            {
                Location = new Point(10, 16),
                Size = new Size(290, 330),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(241, 245, 249),
                Cursor = node.Cursor,
                Tag = tile.Doc,
            };
            var cap = new Label
            {
                Text = tile.Caption,
                Location = new Point(10, 350),
                Size = new Size(290, 52),
                Font = new Font("맑은 고딕", 14f, FontStyle.Bold),
                ForeColor = tile.Doc == null ? Color.White : Color.FromArgb(15, 23, 42),
                AutoEllipsis = true,
            };
            // Picks the text in this order: a missing document shows its warning as is, a warning
            // gets a "⚠ " prefix, a document in the "edu" folder shows its year followed by 년, and
            // any other document shows its Date.
            var meta = new Label
            {
                Text = tile.Doc == null ? tile.Warning
                     : tile.Warning.Length > 0 ? "⚠ " + tile.Warning
                     : tile.Doc.Group("edu") ? $"{DocCabinet.YearOf(tile.Doc)}년"
                     : tile.Doc.Date,
                Location = new Point(10, 404),
                Size = new Size(290, 40),
                Font = new Font("맑은 고딕", 12f, tile.Warning.Length > 0 ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = tile.Doc == null ? Color.FromArgb(252, 165, 165)
                          : tile.Warning.Length > 0 ? Color.FromArgb(185, 28, 28) : Color.DimGray,
                AutoEllipsis = true,
            };
            node.Controls.AddRange([pic, cap, meta, strip]);

            if (tile.Doc is { } doc)
            {
                // A cached thumbnail is shown at once. Otherwise Image stays null, and that null
                // is what marks the box for LoadThumbs.
                var bmp = DocCabinet.CachedThumb(doc.Hash);
                if (bmp != null) pic.Image = bmp;

                // Wires every part of the tile to the same index, so a click anywhere on the tile
                // opens that document.
                var index = Docs.IndexOf(doc);
                foreach (Control c in new Control[] { node, pic, cap, meta })
                    c.Click += (_, _) => Open(index);
                _pics.Add(pic);
            }
            else pic.BackColor = Color.FromArgb(69, 26, 26);
            _tiles.Controls.Add(node);
        }
        // On the first call from the constructor the window handle does not exist yet, so
        // BeginInvoke could not be used; thumbnails are then drawn synchronously. Later reloads
        // draw them on a background task.
        LoadThumbs(sync: !IsHandleCreated);
    }

    private void LoadThumbs(bool sync)
    {
        var gen = _generation;
        // Selects only boxes that still lack an image and carry a document in Tag.
        var todo = _pics.Where(p => p.Image == null && p.Tag is MeatDocument).ToList();
        if (sync)
        {
            foreach (var pic in todo)
                pic.Image = DocCabinet.Thumb(_db, (MeatDocument)pic.Tag!, 240, 300);
            return;
        }

        // 썸네일은 백그라운드에서 그리고, 그사이 다시 불러왔으면 그만둔다.
        Task.Run(() =>
        {
            foreach (var pic in todo)
            {
                // Stops as soon as a newer Reload has started.
                if (gen != _generation) return;
                var bmp = DocCabinet.Thumb(_db, (MeatDocument)pic.Tag!, 240, 300);
                try
                {
                    // BeginInvoke throws InvalidOperationException once the form's handle is gone,
                    // for example after the form closes. The catch then ends the loop.
                    BeginInvoke(new Action(() =>
                    {
                        // Checks the generation again on the UI thread, because a reload may have
                        // run between drawing the thumbnail and this callback.
                        if (gen == _generation && !pic.IsDisposed) pic.Image = bmp;
                    }));
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        });
    }

    private void Open(int index)
    {
        var list = Docs;
        // Ignores an index outside the list.
        if (index < 0 || index >= list.Count) return;
        using var v = new DocViewerForm(_db, [.. list.Select(ViewItem.Of)], index, fullScreen: true);
        v.ShowDialog(this);
    }

    private void PrintAll()
    {
        var list = Docs;
        // The message reaches the user through the catch in Btn's click handler.
        if (list.Count == 0) throw new InvalidOperationException("보여 줄 서류가 아직 없습니다 — 서류함에 넣어 두세요.");
        // 인쇄하지 못한 서류는 모아서 알린다.
        var unprinted = new List<string>();
        // The list of failures is shown only when Print returns a positive count and at least one
        // name was collected.
        if (DocCabinet.Print(this, _db, list, unprinted) > 0 && unprinted.Count > 0)
            MessageBox.Show(this, "인쇄하지 못한 것:\n - " + string.Join("\n - ", unprinted), "점검 서류");
    }

    private void PdfAll()
    {
        var list = Docs;
        if (list.Count == 0) throw new InvalidOperationException("보여 줄 서류가 아직 없습니다 — 서류함에 넣어 두세요.");
        using var save = new SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = $"점검서류_{DateTime.Today:yyyyMMdd}.pdf",
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;

        // The finally block puts the cursor back even when BuildBundle throws; that exception then
        // goes to Btn's handler.
        Cursor = Cursors.WaitCursor;
        (byte[], int, List<string>) bundle;
        try
        {
            bundle = DocCabinet.BuildBundle(_db, list, "점검 서류 묶음", true, null);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        // Item1 holds the PDF bytes and Item2 the page count used in the message below.
        File.WriteAllBytes(save.FileName, bundle.Item1);

        if (MessageBox.Show(this, $"{bundle.Item2}쪽 PDF로 저장했습니다.\n{save.FileName}\n\n지금 이 창에서 볼까요?",
                "한 PDF로", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Opens the saved file itself as a single view item.
        using var v = new DocViewerForm(_db,
            [new ViewItem { Title = Path.GetFileName(save.FileName), FilePath = save.FileName }], 0, fullScreen: true);
        v.ShowDialog(this);
    }

    // ---- 테스트용 진입점 ----

    internal int TileCountForTest => _tiles.Controls.Count;
    /// <summary>
    /// These members exist only so tests can read and drive the form.
    /// </summary>
    internal int DocTileCountForTest => Docs.Count;
    internal List<EssentialTile> SetForTest => _set;
    internal void ShowBankForTest(bool on) => _bank.Checked = on;

    private Button Btn(string text, Color back, Action click)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 54,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = back,
            Font = new Font("맑은 고딕", 14f, FontStyle.Bold),
            Margin = new Padding(6, 6, 6, 0),
            Padding = new Padding(10, 0, 10, 0),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 0 },
        };
        // Only the listed exception types become warnings. Any other exception propagates out of
        // the click handler.
        button.Click += (_, _) =>
        {
            try
            {
                click();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
                                           or InvalidDataException or UnauthorizedAccessException)
            {
                // In test mode the warning is dropped, so a failing button does not leave a modal
                // box open.
                if (!SuppressMessagesForTest)
                    MessageBox.Show(this, ex.Message, "점검 서류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        return button;
    }
}

internal static class MeatDocumentExt
{
    /// <summary>
    /// Matches when the document's folder key from DocCabinet.FolderOf equals key. The form uses it
    /// to test for the "edu" folder.
    /// </summary>
    public static bool Group(this MeatDocument d, string key) => DocCabinet.FolderOf(d) == key;
}
