/*
 * A modal WinForms dialog edits one label item's origin, name, weight and button alias, shows a
 * live label preview, and saves the result straight to the item store. The constructor builds
 * every control and wires the handlers: the picker (only when there is more than one candidate),
 * the quick-origin bar, and the per-box text and key handlers. It then calls LoadItem, which fills
 * the boxes with the _loading flag raised so that those fills do not count as edits. Edits feed
 * CurrentPage, which drives both the debounced preview redraw and the size check in CommitSave.
 * CommitSave validates, saves, renames board rows and requests a sibling sync before closing with
 * OK, and Run wraps construction and display and returns the before/after pair.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 원산지·품목만 바로 고칠 때 쓰는 작은 창.
///
///   1) 이 창을 띄우고 → 원산지(노란 상자)·품명을 고치다가
///   2) [💾 저장] 또는 Enter를 누르면 → 품목 사전에 곧바로 저장하고 창을 닫는다.
///
/// 후보가 둘 이상이면 위쪽에서 고칠 품목을 고른다.
/// 면은 원산지 칸(큰 글씨)·빠른 원산지·품명·중량·단추 별칭·라벨 미리보기뿐이다.
///
/// 저장하면 필요 목록 행도 LabelBoardPage.RenameItem으로 새 이름을 따라간다.
/// </summary>
internal sealed class LabelQuickItemEditDialog : Form
{
    /// <summary>테스트 전용 후킹: null이 아니면 모달(ShowDialog) 대신 이 함수로 창을 다루고
    /// 그 결과를 쓴다. null이면 실제 모달(ShowDialog).</summary>
    public static Func<LabelQuickItemEditDialog, DialogResult>? ShowForTest;

    /// <summary>고치기 전 품목.</summary>
    public LabelItem OriginalItem { get; private set; }

    /// <summary>저장한 뒤의 품목 — 저장하지 않았으면 null.</summary>
    public LabelItem? SavedItem { get; private set; }

    internal TextBox OriginBoxForTest => _origin;

    internal TextBox NameBoxForTest => _name;

    internal TextBox SpecBoxForTest => _spec;

    internal FlowLayoutPanel QuickBarForTest => _quickBar;

    private readonly AppDb _db;
    private readonly List<LabelItem> _candidates;
    private readonly ComboBox? _picker;       // null = 품목이 하나라 고를 일이 없다
    private readonly TextBox _origin;
    private readonly FlowLayoutPanel _quickBar;
    private readonly TextBox _name;
    private readonly TextBox _spec;
    private readonly TextBox _alias;
    private readonly Label _status;
    private readonly PictureBox _preview;
    private readonly System.Windows.Forms.Timer _previewDebounce;
    private readonly LabelTexts _texts;
    private readonly string _sampleStore;

    private LabelItem _current;

    private bool _loading;

    /// <summary>원산지 칸 바탕(노란 상자).</summary>
    private static readonly Color OriginBack = Color.FromArgb(254, 249, 195);

    /// <param name="candidates">고칠 수 있는 품목들(2개 이상이면 위쪽에 고르기가 붙는다)</param>
    /// <param name="initial">처음 보여 줄 품목</param>
    /// <param name="storeHint">미리보기 샘플 납품처 표시명(화면이 이미 골라 둔 곳)</param>
    public LabelQuickItemEditDialog(AppDb db, IReadOnlyList<LabelItem> candidates,
        LabelItem initial, string? storeHint = null)
    {
        _db = db;
        // An empty candidate list is replaced by a one-item list holding initial, so the later
        // count and index logic always has at least one entry.
        _candidates = candidates.Count > 0 ? [.. candidates] : [initial];
        // OriginalItem is reassigned by LoadItem whenever the picker switches items, so Run
        // reports the item last picked, not necessarily initial.
        _current = OriginalItem = initial;
        _texts = LabelTexts.Load(db);

        // With no hint, the preview uses the active store with the longest PrintName, so the
        // sample shows the widest store text. If no store is active, it falls back to a fixed
        // placeholder.
        _sampleStore = string.IsNullOrWhiteSpace(storeHint)
            ? db.GetLabelStores(false).Where(s => s.IsActive)
                .OrderByDescending(s => s.PrintName.Length).FirstOrDefault()?.PrintName ?? "납품처"
            : storeHint.Trim();

        Text = "원산지 · 품목 바로 수정";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 620);
        MinimumSize = new Size(820, 540);
        BackColor = Color.White;
        Font = LabelFonts.Get(13f);
        // KeyPreview lets the form-level KeyDown see Escape even while a text box has focus.
        KeyPreview = true;

        // The box is multiline only so long origins wrap visually. Any line breaks that get in are
        // flattened to spaces in CurrentPage and CommitSave.
        _origin = new TextBox
        {
            Multiline = true, WordWrap = true, AcceptsReturn = false, Height = 96,
            Font = LabelFonts.Get(18f, FontStyle.Bold), BackColor = OriginBack, ScrollBars = ScrollBars.Vertical
        };
        _quickBar = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
            Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 2)
        };
        _name = new TextBox { Font = LabelFonts.Get(16f) };
        _spec = new TextBox { Font = LabelFonts.Get(16f), Width = 160 };
        _alias = new TextBox
        {
            Font = LabelFonts.Get(15f), PlaceholderText = "주문 입력 단추에 보일 짧은 이름 (선택)"
        };
        _status = new Label
        {
            AutoSize = false, Dock = DockStyle.Bottom, Height = 36,
            Font = LabelFonts.Get(12.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(21, 128, 61), TextAlign = ContentAlignment.MiddleLeft
        };

        _preview = new ZoomPictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill
        };
        _previewDebounce = new System.Windows.Forms.Timer { Interval = 140 };
        _previewDebounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer one-shot, so one burst of typing gives exactly one
            // redraw.
            _previewDebounce.Stop();
            DrawPreviewNow();
        };

        var header = new Label
        {
            Text = "  ✏ 원산지·품명을 고치고 [💾 저장]을 누르면 지금 라벨과 다음 인쇄에 바로 반영됩니다.",
            Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(239, 246, 255),
            ForeColor = LabelMainForm.Navy, Font = LabelFonts.Get(13.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // ── 본문: 왼쪽 폼 / 오른쪽 미리보기 ──
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2,
            Padding = new Padding(16, 12, 16, 8)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));

        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // 후보가 둘 이상이면 맨 위에 고치는 품목을 고른다.
        if (_candidates.Count > 1)
        {
            _picker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _picker.Font = LabelFonts.Get(14f, FontStyle.Bold);
            foreach (var c in _candidates)
            {
                _picker.Items.Add(c.FullName + (c.Spec.Length > 0 ? $" ({c.Spec})" : ""));
            }

            // FindIndex returns -1 when initial is not among the candidates, and Math.Max clamps
            // that to 0. LoadItem(initial) below still loads initial itself. The index is set
            // before the handler is attached, so no LoadItem fires here.
            var pick = Math.Max(0, _candidates.FindIndex(c => c.Id == initial.Id));
            _picker.SelectedIndex = pick;
            _picker.SelectedIndexChanged += (_, _) =>
            {
                // Guards against SelectedIndex being -1 or past the candidate list before indexing
                // it.
                if (_picker.SelectedIndex >= 0 && _picker.SelectedIndex < _candidates.Count)
                {
                    LoadItem(_candidates[_picker.SelectedIndex]);
                }
            };
            AddRow("고칠 품목", _picker, false);
        }

        // Both quick-bar callbacks set the origin and redraw immediately instead of waiting on the
        // debounce. A pick replaces the whole origin and puts the caret at its end; the clear
        // callback empties it.
        LabelQuickOrigins.PopulateBar(_quickBar, _db, pick =>
        {
            _origin.Text = pick;
            _origin.Focus();
            _origin.SelectionStart = _origin.TextLength;
            DrawPreviewNow();
        }, () =>
        {
            _origin.Clear();
            _origin.Focus();
            DrawPreviewNow();
        }, 12f, 38);
        AddRow("빠른 원산지", _quickBar, true);
        AddRow("원산지", _origin, true);
        AddRow("품명", _name, false);
        AddRow("중량", _spec, false);
        AddRow("단추 별칭", _alias, false);

        var leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 12, 0) };
        leftPanel.Controls.Add(_status);
        leftPanel.Controls.Add(form);

        var rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };
        var previewTitle = new Label
        {
            Text = "라벨 미리보기", Dock = DockStyle.Top, Font = LabelFonts.Get(13.5f, FontStyle.Bold),
            ForeColor = LabelMainForm.Navy, Height = 34
        };
        rightPanel.Controls.Add(_preview);
        rightPanel.Controls.Add(previewTitle);

        layout.Controls.Add(leftPanel, 0, 0);
        layout.Controls.Add(rightPanel, 1, 0);

        // ── 하단 큰 버튼 2개 ──
        var buttonBar = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 76, ColumnCount = 2, Padding = new Padding(16, 8, 16, 12)
        };
        buttonBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
        buttonBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));

        var saveButton = LabelPreviewForm.BigButton("💾  저장 (바로 적용)", LabelMainForm.Blue, 56);
        var cancelButton = LabelPreviewForm.BigButton("취소", Color.FromArgb(100, 116, 139), 56);
        saveButton.Dock = cancelButton.Dock = DockStyle.Fill;
        saveButton.Margin = new Padding(0, 0, 8, 0);
        cancelButton.Margin = new Padding(4, 0, 0, 0);
        saveButton.Click += (_, _) => CommitSave();
        cancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        buttonBar.Controls.Add(saveButton, 0, 0);
        buttonBar.Controls.Add(cancelButton, 1, 0);

        // The Fill layout is added before the docked header and button bar, so WinForms docks
        // those two first and the layout takes only the space they leave.
        Controls.Add(layout);
        Controls.Add(header);
        Controls.Add(buttonBar);

        // 글자를 고칠 때마다 그리면 무거워 잠깐 모아 그린다.
        foreach (var box in new[] { _origin, _name, _spec, _alias })
        {
            box.TextChanged += (_, _) =>
            {
                // Skips programmatic fills from LoadItem, which would otherwise mark the form as
                // edited and redraw once per box.
                if (_loading) return;
                _status.ForeColor = Color.FromArgb(180, 83, 9);
                _status.Text = "고치는 중 — [💾 저장] 또는 Enter를 누르면 반영됩니다.";
                // Typing in the focused box restarts the 140 ms timer. Changes made while the box
                // is unfocused, such as from the quick bar, redraw at once.
                if (box.Focused)
                {
                    _previewDebounce.Stop();
                    _previewDebounce.Start();
                }
                else
                {
                    DrawPreviewNow();
                }
            };
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Suppressing the key press keeps Enter from reaching the box, so no newline
                    // or beep happens before the save.
                    e.SuppressKeyPress = true;
                    CommitSave();
                }
            };
        }

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };
        Shown += (_, _) =>
        {
            _origin.Focus();
            _origin.SelectAll();
        };
        // Releases the timer and the last preview bitmap, which the PictureBox does not dispose
        // itself.
        Disposed += (_, _) =>
        {
            _previewDebounce.Dispose();
            _preview.Image?.Dispose();
        };

        LoadItem(initial);
        // Ends the constructor before the local AddRow function, which fills the two-column form
        // as label then control.
        return;

        void AddRow(string label, Control ctrl, bool highlight = false)
        {
            form.Controls.Add(new Label
            {
                Text = label, AutoSize = true, Font = LabelFonts.Get(highlight ? 15.5f : 13.5f, FontStyle.Bold),
                ForeColor = highlight ? Color.FromArgb(146, 64, 14) : LabelMainForm.Navy,
                Margin = new Padding(0, 10, 6, 0)
            });
            ctrl.Dock = DockStyle.Fill;
            ctrl.Margin = new Padding(0, 5, 0, 5);
            form.Controls.Add(ctrl);
        }
    }

    /// <summary>화면 칸들을 고르는 품목으로 채워 미리보기까지.</summary>
    private void LoadItem(LabelItem item)
    {
        _current = item;
        // Resetting OriginalItem here makes the "before" value track the item currently loaded.
        OriginalItem = item;
        // try/finally guarantees _loading is cleared, so later edits are not silently ignored if
        // an assignment throws.
        _loading = true;
        try
        {
            _origin.Text = item.Origin;
            _name.Text = item.Name;
            _spec.Text = item.Spec;
            _alias.Text = item.Alias;
            _status.Text = "";
        }
        finally
        {
            _loading = false;
        }

        DrawPreviewNow();
    }

    /// <summary>지금 칸에 적힌 값으로 라벨 한 장(미리보기용).</summary>
    private LabelPage CurrentPage()
    {
        // The origin's CR and LF each become a space before trimming, so "A\r\nB" turns into "A
        // B" with two spaces. The date is today's date in yyyy.MM.dd with invariant culture.
        return new LabelPage(_name.Text.Trim(), _origin.Text.Replace("\r", " ").Replace("\n", " ").Trim(),
            DateTime.Today.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture), _spec.Text.Trim(), _sampleStore);
    }

    /// <summary>지금 칸 값으로 라벨 미리보기(설정 창의 RenderSample을 그대로 쓴다).</summary>
    private void DrawPreviewNow()
    {
        // The new image is set before the old one is disposed, so the PictureBox never shows a
        // disposed bitmap.
        var old = _preview.Image;
        _preview.Image = LabelSetupForm.RenderSample(_texts, CurrentPage(), 760);
        old?.Dispose();
    }

    /// <summary>저장 — 품목 사전에 저장하고 필요 목록 행을 따라 고친 뒤 닫는다.</summary>
    internal bool CommitSave()
    {
        // Read-only mode refuses the save silently, with no status message, and the dialog stays
        // open.
        if (AppMode.ReadOnly) return false;    // 읽기 전용이면 저장하지 않는다

        var name = _name.Text.Trim();
        if (name.Length == 0)
        {
            _status.ForeColor = Color.FromArgb(185, 28, 28);
            _status.Text = "품명을 비울 수 없습니다.";
            _name.Focus();
            return false;
        }

        var origin = _origin.Text.Replace("\r", " ").Replace("\n", " ").Trim();
        var spec = _spec.Text.Trim();
        var alias = _alias.Text.Trim();

        // 너무 긴 글자는 라벨에서 너무 작아지니 막는다.
        var tiny = LabelRenderer.TooSmall(CurrentPage(), _texts);
        if (tiny.Count > 0)
        {
            _status.ForeColor = Color.FromArgb(185, 28, 28);
            _status.Text = $"글자가 너무 길어 라벨 칸에서 {5f:0}pt 미만으로 작아집니다. 조금 줄여 주세요.";
            return false;
        }

        // The with-expression keeps _current's Id and any other fields, so the save updates the
        // existing item rather than adding one.
        var updated = _current with { Name = name, Origin = origin, Spec = spec, Alias = alias };
        try
        {
            _db.SaveLabelItem(updated);
        }
        catch (LabelDuplicateException ex)
        {
            _status.ForeColor = Color.FromArgb(185, 28, 28);
            _status.Text = ex.Message + " 다른 원산지(또는 품명)로 바꿔 주세요.";
            return false;
        }

        // 필요 목록(BOARD) 행이 새 이름을 따라가게 한다.
        LabelBoardPage.RenameItem(_db, _current.FullName, updated.FullName);
        SiblingSync.RequestSync();

        // SavedItem is set before Close so that Run can read it after ShowDialog returns.
        SavedItem = updated;
        DialogResult = DialogResult.OK;
        Close();
        return true;
    }

    /// <summary>
    /// 바로 고치기 창을 모달로 띄워 저장했는지 돌려준다.
    /// 저장(OK)이면 (고치기 전 품목, 저장된 품목), 아니면 null.
    /// </summary>
    public static (LabelItem before, LabelItem after)? Run(
        IWin32Window? owner, AppDb db, IReadOnlyList<LabelItem> candidates, LabelItem initial,
        string? storeHint = null)
    {
        // In read-only mode no dialog is created or shown.
        if (AppMode.ReadOnly) return null;

        using var form = new LabelQuickItemEditDialog(db, candidates, initial, storeHint);
        // When ShowForTest is set, the hook replaces ShowDialog and its result is used as the
        // dialog result.
        var result = ShowForTest != null ? ShowForTest(form) : form.ShowDialog(owner);
        // Both an OK result and a non-null SavedItem are required, so a test hook that returns OK
        // without calling CommitSave still yields null.
        return result == DialogResult.OK && form.SavedItem is { } saved
            ? (form.OriginalItem, saved)
            : null;
    }
}
