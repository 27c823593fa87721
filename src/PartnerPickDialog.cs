/*
 * Shows a modal checklist of candidates that can be narrowed by a search box, keeping the user's
 * choices in one shared `picked` set instead of in the list's own check states, so choices survive
 * re-filtering. `Rebuild` fills the visible items from `candidates` and `picked`, `ItemCheck`
 * writes clicks back to `picked`, and Enter in the search box ticks the first visible unpicked
 * item. OK returns the picked ids in candidate order, cancel returns null, and a test hook skips
 * the window entirely.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 거래처 다중 선택 창: 체크박스 목록으로 여러 곳을 고른다. 거래처가 많을 수 있어 검색창에 이름을 쳐서 좁히고,
/// Enter로 보이는 첫 미선택 항목을 체크하므로 목록을 끝까지 스크롤하지 않아도 된다.
/// </summary>
internal static class PartnerPickDialog
{
    /// <summary>테스트 전용: <c>null</c>이 아니면 창을 띄우지 않고 이 델리게이트의 반환을 그대로 쓴다.</summary>
    internal static Func<List<(long Id, string Label)>, List<long>?>? PickForTest;

    /// <summary>고른 후보 id 목록을 후보 순서대로 돌려준다(취소면 null).</summary>
    /// <param name="okText">확인 버튼 글씨(기본 "추가").</param>
    public static List<long>? Pick(IWin32Window? owner, string title, string tip,
        IReadOnlyList<(long Id, string Label)> candidates, IEnumerable<long>? preChecked = null,
        Func<long, string>? note = null, string okText = "추가")
    {
        // In the test path `preChecked` and `note` are ignored; the fake receives a copy of the
        // candidates.
        if (PickForTest is { } fake) return fake(candidates.ToList());
        // Duplicate pre-checked ids collapse, and ids that are not candidates stay in the set but
        // are never shown, counted or returned, because every read filters through `candidates`.
        var picked = new HashSet<long>(preChecked ?? []);
        using var dlg = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(560, 600),
            MinimumSize = new Size(560, 360),
            MinimizeBox = false,
            MaximizeBox = false,
            Font = UiHelpers.BaseFont,
            BackColor = UiTheme.PanelBg,
        };
        var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "이름으로 찾기", Margin = new Padding(4) };
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        var count = new Label { AutoSize = true, MaximumSize = new Size(220, 40), AutoEllipsis = true, Margin = new Padding(0, 12, 8, 0), ForeColor = UiTheme.TextSecondary };

        // While true, `ItemCheck` returns early, so re-adding items with their check state during
        // a rebuild cannot change `picked`.
        bool loading = false;
        void Rebuild()
        {
            loading = true;
            list.BeginUpdate();
            list.Items.Clear();
            string q = search.Text.Trim();
            // Matching is a case-insensitive substring test on the label only, not on the note; an
            // empty query shows every candidate. A non-empty note is appended after three spaces,
            // while a null or empty one leaves the label unchanged.
            foreach (var c in candidates.Where(c => q.Length == 0 || c.Label.Contains(q, StringComparison.OrdinalIgnoreCase)))
                list.Items.Add(new Choice(c.Id, c.Label + (note?.Invoke(c.Id) is { Length: > 0 } n ? "   " + n : "")), picked.Contains(c.Id));
            list.EndUpdate();
            loading = false;
            UpdateCount();
        }
        void UpdateCount()
        {
            // Names follow candidate order and at most four are listed; with six picked the text
            // reads "6곳 선택: A, B, C, D …".
            var sel = candidates.Where(c => picked.Contains(c.Id)).Select(c => c.Label).ToList();
            count.Text = sel.Count == 0 ? "0곳 선택" : $"{sel.Count}곳 선택: {string.Join(", ", sel.Take(4))}{(sel.Count > 4 ? " …" : "")}";
        }

        list.ItemCheck += (_, e) =>
        {
            // `ItemCheck` fires before the box changes, so the new state comes from `e.NewValue`,
            // not from the list.
            if (loading || list.Items[e.Index] is not Choice c) return;
            if (e.NewValue == CheckState.Checked) picked.Add(c.Id);
            else picked.Remove(c.Id);
            UpdateCount();
        };
        search.TextChanged += (_, _) => Rebuild();
        search.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            if (search.Text.Trim().Length == 0) return; // 빈 검색어면 아무 것도 하지 않는다
            // 보이는 항목 중 아직 체크되지 않은 첫 항목을 체크하고 검색어를 비워 다음 이름으로 넘긴다
            var first = list.Items.OfType<Choice>().FirstOrDefault(c => !picked.Contains(c.Id));
            if (first != null)
            {
                picked.Add(first.Id);
                search.Clear();
            }
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        var ok = UiHelpers.PrimaryButton(okText);
        // Cancel only closes the form, so `ShowDialog` returns something other than OK and `Pick`
        // returns null.
        ok.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => dlg.Close();
        var allBtn = UiHelpers.SoftButton("찾은 것 모두 체크");
        // Only items matching the current search are added; the rebuild redraws their ticks.
        allBtn.Click += (_, _) => { foreach (var c in list.Items.OfType<Choice>()) picked.Add(c.Id); Rebuild(); };
        var noneBtn = UiHelpers.SoftButton("모두 해제");
        // Clears every choice, including ones hidden by the current filter.
        noneBtn.Click += (_, _) => { picked.Clear(); Rebuild(); };
        // Right-to-left flow places OK at the right edge and the count label furthest left.
        buttons.Controls.AddRange([ok, cancel, noneBtn, allBtn, count]);

        // The fill list is added first so it gets only the space the later top- and bottom-docked
        // controls leave, and the tip label added after the search box sits above it.
        dlg.Controls.Add(list);
        dlg.Controls.Add(search);
        dlg.Controls.Add(new Label { Dock = DockStyle.Top, Height = 40, ForeColor = UiTheme.TextSecondary, Text = tip, Padding = new Padding(4, 4, 4, 0) });
        dlg.Controls.Add(buttons);
        // Filling the list before showing makes pre-checked items appear ticked.
        Rebuild();
        dlg.Shown += (_, _) => search.Focus();

        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
        return candidates.Where(c => picked.Contains(c.Id)).Select(c => c.Id).ToList();
    }

    /// <summary>`Label`을 보여주고 `Id`를 들고 있는 체크박스 항목.</summary>
    private sealed record Choice(long Id, string Label)
    {
        /// <summary>
        /// The checklist shows this text, so the display is the label with any note appended.
        /// </summary>
        public override string ToString() => Label;
    }
}
