/*
 * Shows the user a checklist of entries the main PC has published (stores or items, from
 * SiblingSync) and adds the checked ones to the local database, returning how many were added. Run
 * turns each choice into one display line, Ask returns zero-based indices into that same line
 * list, and Run maps those indices back to the choice objects, so lines and choices must stay in
 * the same order. When PickForTest is set, it replaces the dialog entirely.
 */
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>목록 고르기 창(05-작업장전용).</summary>
internal static class HqPick
{
    /// <summary>테스트 전용: 창을 띄우지 않고 고르는 줄(0부터)을 미리 정한다.</summary>
    internal static Func<IReadOnlyList<string>, IReadOnlyList<int>>? PickForTest;

    /// <returns>들인 개수.</returns>
    public static int Run(IWin32Window owner, AppDb db, bool stores)
    {
        if (stores)
        {
            var choices = SiblingSync.HqStoreChoices(db);
            // The label is appended after a dash only if its trimmed text is non-empty and differs
            // from the name, e.g. Name "A" with Label " A " shows just "A".
            var picked = Ask(owner, "메인 PC 납품처 가져오기",
                choices.Select(c => c.Label.Trim().Length > 0 && c.Label.Trim() != c.Name
                    ? $"{c.Name}  —  {c.Label.Trim()}" : c.Name).ToList());
            // Indices from Ask are positions in choices because the lines were built from choices
            // in order.
            return SiblingSync.AddHqStores(db, picked.Select(i => choices[i]));
        }
        var items = SiblingSync.HqItemChoices(db);
        var chosen = Ask(owner, "메인 PC 품목 가져오기",
            items.Select(c => $"{c.Name}  ·  {c.Origin}" + (c.Spec.Length > 0 ? $"  ·  {c.Spec}" : "")).ToList());
        return SiblingSync.AddHqItems(db, chosen.Select(i => items[i]));
    }

    private static List<int> Ask(IWin32Window owner, string title, List<string> lines)
    {
        var test = PickForTest;
        if (test is not null)
            return test(lines).Where(i => i >= 0 && i < lines.Count).Distinct().ToList();
        if (lines.Count == 0)
        {
            MessageBox.Show(owner,
                "가져올 메인 PC 목록이 없습니다.\n(이미 모두 있거나, 메인 PC가 아직 목록을 올려 두지 않았습니다 — " +
                "메인 PC 바로장부 > 주문장 > [🏷 라벨출력기 설정] > ④ [📋 메인 PC 목록 올려 두기])",
                title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return new List<int>();
        }
        using var form = new Form
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(720, 600),
            Font = new Font("맑은 고딕", 14f), BackColor = Color.White,
        };
        var hint = new Label
        {
            Text = "넣을 것을 ✔ 하고 [추가]를 누르세요. 넣은 뒤엔 이 작업장 것이라 메인 PC가 바꾸지 않습니다.",
            Dock = DockStyle.Top, Height = 64, Padding = new Padding(14, 10, 14, 0),
        };
        var list = new CheckedListBox
        {
            Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("맑은 고딕", 16f), IntegralHeight = false,
        };
        // Item i is line i, so CheckedIndices below lines up with the caller's choice list.
        list.Items.AddRange(lines.Cast<object>().ToArray());
        var add = LabelPreviewForm.BigButton("추가", LabelMainForm.Blue, 56);
        var close = LabelPreviewForm.BigButton("닫기", Color.FromArgb(0x64, 0x74, 0x8B), 56);
        add.Dock = close.Dock = DockStyle.Right;
        add.Width = close.Width = 150;
        // Setting DialogResult on the buttons lets either one close the modal form with that
        // result.
        add.DialogResult = DialogResult.OK;
        close.DialogResult = DialogResult.Cancel;
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(0, 8, 14, 8) };
        buttons.Controls.Add(add);
        buttons.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
        buttons.Controls.Add(close);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 14, 8) };
        body.Controls.Add(list);
        // The Fill panel is added before the Top and Bottom controls so those claim their edges
        // first and the list fills what remains.
        form.Controls.Add(body);
        form.Controls.Add(hint);
        form.Controls.Add(buttons);
        form.AcceptButton = add;
        form.CancelButton = close;
        // Only [추가] returns the checked rows; closing, Escape or [닫기] returns an empty list, so
        // nothing is added.
        return form.ShowDialog(owner) == DialogResult.OK
            ? list.CheckedIndices.Cast<int>().ToList() : new List<int>();
    }
}
