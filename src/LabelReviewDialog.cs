/*
 * Shows, for one store, each order line the parser read beside a sheet-count box and a combo for
 * choosing the label item, and returns the chosen item-to-count map. Fuzzy lines come first with
 * the parsed guess preselected; exactly parsed lines follow under a heading, with the registry
 * match ticked and related items after it. ＋ 추가 adds rows over items not linked by an exact line,
 * and 🗑 removes rows. Collect turns the current rows into Result, merging rows that pick the same
 * item, and Run returns Result only on OK with no errors and at least one entry.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>주문 품목 대조. LabelOrderParser가 잡은 줄마다 '원 품목 →' + 장 수 칸 + 선택 콤보.
/// 연결된 품목은 라벨 대장에서 자동 선택 — 콤보 첫 줄(✔)이 연결 품목이고, 비슷한 품목(↔)이
/// 그 뒤에 온다. 사장님이 바꾸면 되고,
/// [＋ 추가]로 줄을 늘리고 [🗑]로 뺀다. "저장"은 확인 버튼(accepted)이지 저장이 아니다.</summary>
internal sealed class LabelReviewDialog : Form
{
    /// <summary>UI 테스트 전용(null이 정상) — 폼을 띄우는 대신 이 값을 돌려준다.</summary>
    public static System.Func<LabelReviewDialog, DialogResult>? ShowForTest;

    /// <summary>
    /// Maps an item's full name to its total sheets; cleared and rebuilt on every Collect.
    /// </summary>
    public Dictionary<string, int> Result { get; } = [];
    // 행 = (품목줄, 장 수칸, 고른 품목 풀네임을 돌려주는 함수)
    internal IReadOnlyList<(Control Row, TextBox Qty, System.Func<string> Item)> Rows => _rows;
    /// <summary>
    /// One entry per visible row; the Item delegate is read at Collect time, so it reflects the
    /// combo's current choice.
    /// </summary>
    private readonly List<(Control Row, TextBox Qty, System.Func<string> Item)> _rows = [];
    private readonly FlowLayoutPanel _list;

    /// <summary>
    /// Private: callers go through Run, which also applies the test hook.
    /// </summary>
    private LabelReviewDialog(string store, LabelParseResult parsed, IReadOnlyList<LabelItem>? active = null)
    {
        Text = "주문 확인 · " + store;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("맑은 고딕", 14);
        Size = new Size(760, 640);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(16, 16, 16, 10) };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        Controls.Add(layout);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        _list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Width = 710 };
        // 한 줄: 원 품목 → [장 수] [콤보] [🗑] (흐린 매칭 ≈ 줄이 목록 위에)
        var matchedEntries = parsed.Items.Select(m =>
        {
            // Family key of the parsed name; the first active item with the same key is the
            // registry match, and an empty key gives no match.
            var all = LabelOrderParser.Family(m.Item.Name);
            var matched = all != "" ? active.FirstOrDefault(i => LabelOrderParser.Family(i.Name) == all) : null;
            // Related items are other active items with the same normalized name or family, or
            // whose family contains the other; since any string contains "", an empty key makes
            // every other item related.
            var near = active.Where(i => i.FullName != m.Item.FullName &&
                (LabelOrderParser.Normalize(i.Name) == LabelOrderParser.Normalize(m.Item.Name) ||
                 LabelOrderParser.Family(i.Name) == all ||
                 LabelOrderParser.Family(i.Name).Contains(all, System.StringComparison.Ordinal) ||
                 all.Contains(LabelOrderParser.Family(i.Name), System.StringComparison.Ordinal))).ToList();
            return new { m, matched, near };
        }).ToList();

        // Fuzzy lines are added first, above any heading.
        foreach (var e in matchedEntries.Where(e => e.m.Fuzzy))
        {
            var m = e.m;
            var options = new List<(string Text, LabelItem Item)> { ("≈ " + m.Item.FullName + "?", m.Item) };
            // Option 0 is the parsed guess shown as "≈ name?" and is preselected; related items
            // follow, or the whole active list when none are related.
            options.AddRange((e.near.Count > 0 ? e.near : active).Select(i => (ChoiceText(i), i)));
            var combo = new ComboBox { Width = 310, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(options.Select(o => (object)o.Text).ToArray());
            combo.SelectedIndex = 0;
            // Math.Max keeps the lookup in range if the combo reports no selection.
            AddRow(m.Original, m.Qty, combo, () => options[System.Math.Max(0, combo.SelectedIndex)].Item.FullName);
        }

        // Active items not linked by an exact line, sorted by their display text; they feed ＋ 추가
        // and the heading below.
        var rest = Rest(active, matchedEntries.Where(e => !e.m.Fuzzy).Select(e => e.m.Item.FullName).ToHashSet());
        if (matchedEntries.Any(e => !e.m.Fuzzy))
        {
            _list.Controls.Add(Section("✅ 연결된 품목", Color.FromArgb(22, 163, 74)));
            foreach (var e in matchedEntries.Where(e => !e.m.Fuzzy))
            {
                var m = e.m;
                var combo = new ComboBox { Width = 270, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
                var exact = e.matched;
                // If the match's Name differs from the parsed name, the key is the match's family,
                // or "" with no match; otherwise it is the family of the parsed FullName.
                var fam = exact?.Name != m.Item.Name ? (exact is null ? "" : LabelOrderParser.Family(exact.Name)) : LabelOrderParser.Family(m.Item.FullName);
                var near = active.Where(i => i.FullName != m.Item.FullName &&
                    (LabelOrderParser.Normalize(i.Name) == LabelOrderParser.Normalize(m.Item.Name) ||
                     LabelOrderParser.Family(i.Name) == fam ||
                     LabelOrderParser.Family(i.Name).Contains(fam, System.StringComparison.Ordinal) ||
                     fam.Contains(LabelOrderParser.Family(i.Name), System.StringComparison.Ordinal))).ToList();
                // Without a match the choices are just the related items; with one, the match
                // comes first, then related items without duplicate full names, same-family items
                // before the rest, then by display text.
                var choices = exact is null ? near : new List<LabelItem> { exact }.Concat(near.Where(i => i.FullName != exact.FullName)
                    .DistinctBy(i => i.FullName)
                    .OrderBy(i => LabelOrderParser.Family(i.Name) == fam ? 0 : 1)
                    .ThenBy(ChoiceText, System.StringComparer.CurrentCulture)).ToList();
                // Index 0 gets ✔ and is preselected only when there is an exact match. Every other
                // entry gets ↔. With nothing selected, the parsed item is used.
                combo.Items.AddRange(choices.Select((c, n) => (object)((n == 0 && exact is not null ? "✔ " : n <= near.Count ? "↔ " : "") + ChoiceText(c))).ToArray());
                if (exact is not null) combo.SelectedIndex = 0;
                // With nothing selected the row falls back to the parsed item's full name.
                AddRow(m.Original, m.Qty, combo, () => combo.SelectedIndex >= 0 ? choices[combo.SelectedIndex].FullName : m.Item.FullName);
            }
        }
        // The heading appears only when some active item is still unlinked.
        if (rest.Any())
        {
            // Only the heading: a leftover item nobody ordered gets a row (of 1 sheet) only through
            // ＋ 추가, so pressing 저장 never orders it by itself.
            _list.Controls.Add(Section("☐ 대장에 없는 품목", Color.FromArgb(220, 38, 38)));
        }
        scroll.Controls.Add(_list);
        layout.Controls.Add(scroll, 0, 0);

        var add = new Button { Text = "＋ 추가", Width = 90, Height = 44, FlatStyle = FlatStyle.Flat, Font = new Font("맑은 고딕", 13, FontStyle.Bold) };
        add.Click += (_, _) =>
        {
            // Each added row binds to its own copy of rest and shows FullName, so its value is the
            // displayed full name; the label text comes from the first leftover item and its spec.
            var combo = new ComboBox { Width = 310, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = rest.ToList(), DisplayMember = "FullName" };
            int safe = 1;
            AddRow(Shown(null, rest.First().FullName) + " " + rest.First().Spec, safe, combo, () => combo.Text);
            // Brings the new row into view.
            _list.ScrollControlIntoView(_rows[^1].Row);
        };
        var ok = new Button { Text = "저장", Width = 110, Height = 44, FlatStyle = FlatStyle.Flat, Font = new Font("맑은 고딕", 14, FontStyle.Bold), BackColor = Color.FromArgb(19, 120, 77), ForeColor = Color.White };
        ok.Click += (_, _) =>
        {
            // Validation goes through Collect; on errors the dialog stays open and Result is not
            // returned.
            var errors = Collect();
            if (errors.Count > 0)
            {
                System.Windows.Forms.MessageBox.Show(this, "장 수를 확인해 주세요(1~999).\n\n" + string.Join("\n", errors.Take(10)),
                    "주문 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        var cancel = new Button { Text = "취소", Width = 100, Height = 44, FlatStyle = FlatStyle.Flat, Font = new Font("맑은 고딕", 14) };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var bottom = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        bottom.Controls.AddRange([ok, cancel, add]);
        layout.Controls.Add(bottom, 0, 1);
    }

    // 표시 글: 별칭이 있으면 그걸로, 없으면 풀네임.
    private static string Shown(LabelItem? item, string full) =>
        item != null && (item.Alias ?? "").Trim().Length > 0 ? item.Alias!.Trim() : full;

    private static Label Section(string text, Color color) => new() { Text = text, AutoSize = false, Width = 640, Height = 36, ForeColor = color, Font = new Font("맑은 고딕", 13, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft };

    /// <summary>
    /// The name label must stay Controls[0] of the row because Collect reads it for error text; the
    /// count box takes at most three characters.
    /// </summary>
    private void AddRow(string name, int qty, Control pick, System.Func<string> item)
    {
        var row = new FlowLayoutPanel { Width = 700, Height = 52, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        var label = new Label { Text = name, AutoSize = false, Width = 230, Height = 44, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, BackColor = Color.FromArgb(254, 240, 138), ForeColor = Color.FromArgb(180, 83, 9), Font = new Font("맑은 고딕", 14, FontStyle.Bold) };
        var qty_ = new TextBox { Text = qty.ToString(System.Globalization.CultureInfo.InvariantCulture), Width = 70, MaxLength = 3, Font = new Font("맑은 고딕", 16, FontStyle.Bold), TextAlign = HorizontalAlignment.Center, Margin = new Padding(6, 4, 6, 0) };
        var del = new Button { Text = "🗑", Width = 48, Height = 44, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Emoji", 13), Cursor = Cursors.Hand };
        pick.Margin = new Padding(0, 4, 6, 0);
        row.Controls.AddRange([label, qty_, pick, del]);
        var entry = (row, qty_, item);
        // Deleting removes the tuple from _rows and disposes the row, so Collect no longer sees
        // it.
        del.Click += (_, _) => { _rows.Remove(entry); _list.Controls.Remove(row); row.Dispose(); };
        _rows.Add(entry);
        _list.Controls.Add(row);
    }

    // 한 품목 = 한 줄: 같은 품목을 고른 줄들은 합친다(A품목 3 + A품목 2면 5장). 장 수가 잘못됐거나 합이 999를
    // 넘으면 그 줄을 돌려준다(입력 실수가 실수 주문서를 만들지 않게) — 빈 목록이면 통과.
    internal List<string> Collect()
    {
        Result.Clear();
        var errors = new List<string>();
        foreach (var (row, qty, item) in _rows)
        {
            // A row whose count fails TryQty is reported with its reason and adds nothing.
            if (!LabelLogic.TryQty(qty.Text, out int n, out var reason)) { errors.Add("· " + row.Controls[0].Text + ": " + reason); continue; }
            var key = item();
            int sum = (Result.TryGetValue(key, out var prev) ? prev : 0) + n;
            // A row that would push an item's total past 999 is reported and the earlier total
            // kept; e.g. 600 then 500 reports 1100장 and Result keeps 600.
            if (sum > 999) errors.Add($"· {row.Controls[0].Text}: 같은 품목 합계 {sum}장 — 999장까지입니다");
            else Result[key] = sum;
        }
        return errors;
    }

    // 콤보에 보이는 라벨 글: 별칭이 있으면 원본 대신 별칭.
    private static string ChoiceText(LabelItem c) =>
        (c.Alias ?? "").Trim().Length > 0 ? c.Alias!.Trim() : c.FullName + (c.Spec.Length > 0 ? " " + c.Spec : "");

    /// <summary>
    /// Items whose full name is not in have, ordered by the same text the combos show.
    /// </summary>
    private static IEnumerable<LabelItem> Rest(IReadOnlyList<LabelItem> active, System.Collections.Generic.HashSet<string> have) =>
        active.Where(i => !have.Contains(i.FullName)).OrderBy(ChoiceText, System.StringComparer.CurrentCulture);

    public static Dictionary<string, int>? Run(IWin32Window owner, string store, LabelParseResult parsed, IReadOnlyList<LabelItem>? active = null)
    {
        using var dlg = new LabelReviewDialog(store, parsed, active);
        // Collect runs again after OK to rebuild Result from the rows as they are; null means
        // cancel, errors or no entries.
        return (ShowForTest is { } hook ? hook(dlg) : dlg.ShowDialog(owner)) == DialogResult.OK
            && dlg.Collect().Count == 0 && dlg.Result.Count > 0 ? dlg.Result : null;
    }
}
