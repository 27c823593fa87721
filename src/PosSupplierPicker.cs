namespace JalvaTec;

/// <summary>포스 공급사 고르기 — 이름·코드·사업자번호로 걸러 한 곳을 고른다. 취소면 null.</summary>
internal static class PosSupplierPicker
{
    public static PosSupplier? Pick(IWin32Window owner, List<PosSupplier> suppliers, string title, string hint)
    {
        using var form = new FitDialogForm
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(520, 460),
            MinimizeBox = false, ShowInTaskbar = false, Font = UiHelpers.BaseFont,
        };
        var search = new TextBox { Dock = DockStyle.Top, Text = hint };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        var shown = new List<PosSupplier>();
        void Fill()
        {
            var q = search.Text.Trim();
            shown = suppliers.Where(s => q.Length == 0 || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || s.SupCode.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(q, StringComparison.Ordinal)
                    || PosBulkLink.tap(s.BizNo).Contains(PosBulkLink.tap(q), StringComparison.Ordinal) && PosBulkLink.tap(q).Length >= 3)
                .OrderBy(s => s.Name, StringComparer.CurrentCulture).ToList();
            // 처음 넣은 이름으로 아무것도 안 잡히면 전부 보여 준다.
            if (shown.Count == 0 && q == hint) shown = suppliers.OrderBy(s => s.Name, StringComparer.CurrentCulture).ToList();
            list.Items.Clear();
            foreach (var s in shown) list.Items.Add($"{s.Name}  ({s.SupCode}{(s.BizNo.Length > 0 ? " · " + s.BizNo : "")})");
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        search.TextChanged += (_, _) => Fill();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        var ok = UiHelpers.PrimaryButton("연결");
        var cancel = UiHelpers.OutlineButton("취소");
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        list.DoubleClick += (_, _) => { if (list.SelectedIndex >= 0) { form.DialogResult = DialogResult.OK; form.Close(); } };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);
        form.Controls.Add(list);
        form.Controls.Add(search);
        form.Controls.Add(bottom);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        Fill();
        return form.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0 && list.SelectedIndex < shown.Count ? shown[list.SelectedIndex] : null;
    }
}
