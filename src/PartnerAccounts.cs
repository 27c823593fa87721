/*
 * Chooses one Partner from a candidate list. Unique returns a partner only when the sequence holds
 * exactly one. Pick returns directly when there are zero or one candidates, defers to the
 * PickForTest hook when it is set, and otherwise shows a modal list dialog built from Label text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

internal static class PartnerAccounts
{
    /// <summary>
    /// Pick uses this instead of the dialog, but only when there are at least two candidates.
    /// </summary>
    internal static Func<IReadOnlyList<Partner>, Partner>? PickForTest;

    internal static Partner? Unique(IEnumerable<Partner> partners)
    {
        // Take(2) stops after a second item, which is enough to tell one match from several. Both
        // an empty sequence and two or more matches give null.
        var matches = partners.Take(2).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    internal static string Label(Partner p) => $"{p.Name} · {p.Address} · {p.Phone} [거래처 {p.Id}]";

    internal static Partner? Pick(IWin32Window owner, IReadOnlyList<Partner> candidates, string title, long preferred = 0)
    {
        if (candidates.Count == 0) return null;
        if (candidates.Count == 1) return candidates[0];
        if (PickForTest is { } forTest) return forTest(candidates);
        using var dlg = new FitDialogForm
        {
            Text = title,
            Size = new Size(780, 430), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont
        };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, DisplayMember = nameof(Choice.Text) };
        foreach (var p in candidates) list.Items.Add(new Choice(p, Label(p)));
        // Nothing is selected by default, so OK stays disabled unless a candidate's Id matches
        // preferred. If several match, the last one is selected.
        list.SelectedIndex = -1;
        if (preferred > 0)
            for (var n = 0; n < list.Items.Count; n++)
                if (((Choice)list.Items[n]!).Partner.Id == preferred) list.SelectedIndex = n;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var ok = UiHelpers.PrimaryButton("선택");
        var cancel = UiHelpers.SoftButton("취소");
        ok.Enabled = list.SelectedIndex >= 0;
        list.SelectedIndexChanged += (_, _) => ok.Enabled = list.SelectedIndex >= 0;
        ok.Click += (_, _) => { if (list.SelectedItem is Choice) { dlg.DialogResult = DialogResult.OK; dlg.Close(); } };
        list.DoubleClick += (_, _) => ok.PerformClick();
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        bar.Controls.AddRange(new Control[] { ok, cancel });
        dlg.Controls.Add(list);
        dlg.Controls.Add(new Label
        {
            Text = "같은 사업자번호로 별도 관리하는 거래처가 있습니다. 수령·배송·과세·층 구분을 확인해 이번 자료의 거래처를 선택하세요.",
            Dock = DockStyle.Top, Height = 58, Padding = new Padding(12), AutoEllipsis = true
        });
        dlg.Controls.Add(bar);
        dlg.CancelButton = cancel;
        // Cancel, Escape or closing the window returns null.
        return dlg.ShowDialog(owner) == DialogResult.OK && list.SelectedItem is Choice c ? c.Partner : null;
    }

    /// <summary>
    /// Pairs each partner with its label, which the list shows through DisplayMember.
    /// </summary>
    private sealed record Choice(Partner Partner, string Text);
}
