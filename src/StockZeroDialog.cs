/*
 * Lets the user choose which of the caller's stock rows to zero and returns that choice without
 * changing any stock itself. The three radio buttons each select a different filter in Targets:
 * negative stock (the default), rows flagged Selected, or every row. Each radio change rebuilds
 * the preview and summary from Targets. Apply runs Targets again, asks for confirmation unless the
 * negative-only filter is active, stores the result in Chosen and closes with OK, so callers
 * should read Chosen only after an OK result.
 */
#pragma warning disable WFO0003, WFO1000, WFO1001

namespace JalvaTec;

/// <summary>재고가 남아 보이는 품목들을 한 번에 0으로 맞추는 대화상자.</summary>
internal sealed class StockZeroDialog : FitDialogForm
{
    public const string Reason = "재고 정리(0)";

    /// <summary>창고에 남아 있는 품목.</summary>
    internal sealed record Candidate(long ProductId, string Name, string Unit, decimal OnHand, bool Selected);

    /// <summary>
    /// This is the caller's own list, kept by reference; Targets filters it again on every call.
    /// </summary>
    private readonly List<Candidate> _all;
    private readonly RadioButton _minusOnly, _pickedOnly, _allVisible;
    private readonly ListBox _preview;
    private readonly Label _summary;
    /// <summary>
    /// Stays empty on Cancel or a declined confirmation and is filled only just before the dialog
    /// closes with OK.
    /// </summary>
    public List<Candidate> Chosen { get; private set; } = new();

    /// <summary>rows: 지금 화면에 보이는 품목(고른 줄은 Selected). 기본은 마이너스 재고만 고른다.</summary>
    public StockZeroDialog(List<Candidate> rows)
    {
        _all = rows;
        Text = "재고 0으로 정리";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 520);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;

        // These counts are taken once for the labels; with zero Selected rows the picked-only
        // option starts disabled.
        int minus = rows.Count(x => x.OnHand < 0), picked = rows.Count(x => x.Selected);
        _minusOnly = new RadioButton { Text = $"마이너스 재고만 ({minus:#,0}개)", AutoSize = true, Checked = true };
        _pickedOnly = new RadioButton { Text = $"고른 품목만 ({picked:#,0}개)", AutoSize = true, Enabled = picked > 0 };
        _allVisible = new RadioButton { Text = $"지금 보이는 품목 전부 ({rows.Count:#,0}개)", AutoSize = true };
        // The button being unchecked and the one being checked both raise CheckedChanged, so one
        // switch rebuilds the preview twice.
        foreach (var r in new[] { _minusOnly, _pickedOnly, _allVisible }) r.CheckedChanged += OnOptionChanged;
        var options = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12, 10, 12, 4) };
        options.Controls.AddRange(new Control[] { _minusOnly, _pickedOnly, _allVisible });
        _summary = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(14, 6, 12, 0), Font = new Font(UiHelpers.BaseFont, FontStyle.Bold) };
        _preview = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        var previewWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
        previewWrap.Controls.Add(_preview);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 6) };
        var cancel = UiHelpers.OutlineButton("취소");
        var apply = UiHelpers.PrimaryButton("0으로 정리");
        cancel.Click += OnCancelClick;
        apply.Click += OnApplyClick;
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(apply);
        // WinForms docks the last-added control first, so bottom, options and summary take their
        // edges before previewWrap fills what remains.
        Controls.Add(previewWrap);
        Controls.Add(_summary);
        Controls.Add(options);
        Controls.Add(bottom);
        CancelButton = cancel;
        UpdatePreview();
    }

    private List<Candidate> Targets()
    {
        if (_pickedOnly.Checked) return _all.Where(x => x.Selected).ToList();
        // This returns _all itself rather than a copy, so Chosen can end up as the caller's list.
        if (_allVisible.Checked) return _all;           // 보이는 항목 전부
        return _all.Where(x => x.OnHand < 0).ToList();  // 기본: 마이너스만
    }

    private void UpdatePreview()
    {
        var t = Targets();
        _preview.BeginUpdate();
        _preview.Items.Clear();
        // At most 300 lines are listed; with 750 targets the box shows 300 rows plus one line
        // counting the other 450.
        foreach (var c in t.Take(300))
        {
            // A blank or whitespace-only unit adds no suffix.
            var unit = c.Unit.Trim().Length > 0 ? " " + c.Unit.Trim() : "";
            _preview.Items.Add($"{c.Name}   {c.OnHand:#,0.##}{unit}  →  0");
        }
        if (t.Count > 300) _preview.Items.Add($"… 외 {t.Count - 300:#,0}건");
        _preview.EndUpdate();
        _summary.Text = t.Count == 0 ? "정리할 품목이 없습니다." : $"{t.Count:#,0}개 품목을 0으로 맞춥니다.";
    }

    private void Apply()
    {
        var t = Targets();
        if (t.Count == 0)
        {
            MessageBox.Show(this, "정리할 품목이 없습니다.", "재고 0으로 정리");
            return;
        }
        // Choosing No returns before Chosen is set, so the dialog stays open.
        if (!_minusOnly.Checked &&
            MessageBox.Show(this,
                $"{t.Count:#,0}개 품목의 재고를 0으로 맞춥니다.\n\n" +
                $"실제로 창고에 남아 있는 품목이 섞여 있지 않은지 확인해 주세요.\n계속할까요?",
                "재고 0으로 정리", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        Chosen = t;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>현재 선택에 몇 개가 잡히는지.</summary>
    internal int TargetCountForTest => Targets().Count;
    /// <summary>
    /// Setting Checked raises CheckedChanged, so the preview updates just as it would after a
    /// click.
    /// </summary>
    internal void ChooseAllVisibleForTest() => _allVisible.Checked = true;
    internal void ChoosePickedForTest() => _pickedOnly.Checked = true;
    internal List<Candidate> TargetsForTest() => Targets();

    private void OnOptionChanged(object? sender, EventArgs e) => UpdatePreview();

    /// <summary>
    /// Closing without OK leaves Chosen as it was.
    /// </summary>
    private void OnCancelClick(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void OnApplyClick(object? sender, EventArgs e) => Apply();
};
