/*
 * Edits a map from origin words to colors. The form keeps its own ordinal-keyed copy of the map it
 * is given. Every edit (add, change color, delete, reset) first changes that copy, then `Commit`
 * hands a fresh copy to the save callback and rebuilds the grid, reselecting the edited word. The
 * grid is read-only, so changes come only through the button strip or a row double-click, which
 * opens a color dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// #2514 (v1.36.0) — 재고주문판의 '원산지 글자색' 창. 품목 끝 원산지 낱말마다 색을 주고,
/// 고칠 때마다 저장 콜백으로 넘긴다.
/// </summary>
internal sealed class OriginColorForm : Form
{
    private readonly DataGridView _grid;
    private readonly Dictionary<string, Color> _map;
    private readonly Action<Dictionary<string, Color>> _save;

    internal IReadOnlyDictionary<string, Color> MapForTest => _map; // #2514 (v1.36.0) — DevTest 검산용
    internal int RowCountForTest => _grid.Rows.Count;               // #2514 (v1.37.0) — DevTest 검산용

    internal OriginColorForm(Dictionary<string, Color> map, Action<Dictionary<string, Color>> save)
    {
        // The entries are copied into a new dictionary, so edits here leave the caller's map alone
        // until a save passes them back. Ordinal keys match the comparer
        // `BoardSplit.ReadOriginColors` uses.
        _map = new Dictionary<string, Color>(map, StringComparer.Ordinal);
        _save = save;
        Text = "원산지 글자색";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 520);
        MinimumSize = new Size(460, 420);
        Font = new Font("맑은 고딕", 13F);
        BackColor = Color.White;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;

        // 위에서부터: 설명 → 버튼띠 → 목록.
        var intro = new Label
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(12, 10, 12, 0),
            ForeColor = LabelMainForm.Navy,
            Text = "품목 이름 끝의 원산지에 이 낱말이 들어 있으면 그 색으로 보입니다.",
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = Color.White,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Word", HeaderText = "원산지 낱말", Width = 260 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sample", HeaderText = "보기", Width = 180 });
        _grid.RowTemplate.Height = 40;
        // A header double-click arrives with RowIndex -1, so only real rows open the color dialog.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ChangeColor(); }; // 줄 더블클릭 = 색 바꾸기

        var tools = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(8, 8, 8, 0),
            WrapContents = false,
        };
        // Each button is paired with the method it runs. `ChangeColor` is shared with the row
        // double-click.
        foreach (var (text, act) in new (string, Action)[] { ("＋ 낱말 추가", AddWord), ("색 바꾸기", ChangeColor), ("삭제", RemoveWord), ("처음대로", ResetDefault), ("닫기", Close) })
        {
            var b = new Button
            {
                Text = text, AutoSize = true, Height = 46, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(226, 232, 240), Margin = new Padding(4, 0, 0, 0),
                Cursor = Cursors.Hand,
            };
            b.Click += (_, _) => act();
            tools.Controls.Add(b);
        }

        // 채우는 목록을 먼저, 위에 붙는 설명·버튼띠를 나중에 — 위치가 아니라 채우는 순서로 배치한다.
        Controls.Add(_grid);
        Controls.Add(tools);
        Controls.Add(intro);

        Fill();
    }

    private void Fill(string? select = null)
    {
        _grid.Rows.Clear();
        foreach (var (word, color) in _map.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // The sample puts the word after a fixed item name, because `BoardSplit.OriginPart`
            // colors only the last word of an item name.
            var i = _grid.Rows.Add(word, "짜장양파 " + word);
            _grid.Rows[i].Cells["Sample"].Style.ForeColor = color;
            // Without a selection color, the selected row would show the default selection text
            // color instead of the origin color.
            _grid.Rows[i].Cells["Sample"].Style.SelectionForeColor = color;
            _grid.Rows[i].Cells["Sample"].Style.Font = new Font(Font, FontStyle.Bold);
            // This restores the cursor to the word just edited. With no select value, nothing
            // matches and the grid keeps whatever current cell it falls back to.
            if (word == select) _grid.CurrentCell = _grid.Rows[i].Cells[0];
        }
    }

    /// <summary>
    /// This is null when no row is current. `ChangeColor` and `RemoveWord` then do nothing.
    /// </summary>
    private string? Selected => _grid.CurrentRow?.Cells["Word"].Value as string;

    private void Commit(string? select = null)
    {
        // A new dictionary goes to the callback, so later edits to `_map` do not change what was
        // already handed over.
        _save(new Dictionary<string, Color>(_map, StringComparer.Ordinal));
        Fill(select);
    }

    /// <summary>#2514 (v1.37.0) — DevTest 검산: 낱말 추가(색 있음/없음 = 빠짐)·색 바꾸기·삭제를 대화상자 없이.</summary>
    internal void SetForTest(string word, Color? color)
    {
        // A null color removes the word, so this one entry point covers add, change and delete.
        if (color is { } c) _map[word] = c; else _map.Remove(word);
        Commit(word);
    }

    private void AddWord()
    {
        var word = LabelMainForm.Prompt(this, "원산지 낱말 추가",
            "색을 줄 원산지 낱말을 적어 주세요.\n예) 수입산, 혼합, 미국, 베트남")?.Trim();
        if (string.IsNullOrEmpty(word)) return;
        // `IsOriginWord` allows 1 to 14 characters from Hangul and ( ) · , /. It also requires two
        // adjacent Hangul syllables or a single syllable alone. For example, "혼합" passes, but
        // "혼합1" and "US" fail.
        if (!BoardSplit.IsOriginWord(word))
        {
            MessageBox.Show(this, "숫자 없이 한글로 적어 주세요(예: 혼합).", "원산지 글자색");
            return;
        }
        // 새 낱말의 색도 색 고르기로 고르게 한다. 이미 있으면 지금 색, 없으면 기본 빨강.
        using var dlg = new ColorDialog
        {
            Color = _map.TryGetValue(word, out var now) ? now : BoardSplit.SplitColor,
            FullOpen = true,
        };
        // If the color dialog is cancelled, the word is not added at all, even though it passed
        // the check.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _map[word] = dlg.Color;
        Commit(word);
    }

    private void ChangeColor()
    {
        if (Selected is not { } word) return;
        // The word comes from a grid row built from `_map`, so the indexer finds it as a key.
        using var dlg = new ColorDialog { Color = _map[word], FullOpen = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _map[word] = dlg.Color;
        Commit(word);
    }

    private void RemoveWord()
    {
        if (Selected is not { } word) return;
        _map.Remove(word);
        Commit();
    }

    private void ResetDefault()
    {
        if (MessageBox.Show(this, "원산지 글자색을 처음대로(중국산만 빨강) 되돌릴까요?",
                "원산지 글자색", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Clearing first drops every word the user added, leaving exactly the entries of
        // `BoardSplit.DefaultOriginColors`.
        _map.Clear();
        foreach (var (word, hex) in BoardSplit.DefaultOriginColors)
            _map[word] = ColorTranslator.FromHtml(hex);
        Commit();
    }
}
