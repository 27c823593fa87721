/*
 * Builds a fixed-size dialog that collects an inclusive date range and a choice of how ledger
 * amounts treat VAT. The caller passes the starting range to the constructor, shows the dialog,
 * and reads From, To and VatIncluded after an OK result. The buttons only set DialogResult, which
 * closes a modal form. No tax arithmetic happens here; splitting by 1.1 or adding 10% is left to
 * whoever reads VatIncluded.
 */
namespace JalvaTec;

/// <summary>거래처의 기간 장부(매출–수금)를 장부 건으로 불러올 때의 기간·부가세 선택.</summary>
internal sealed class LedgerLoadDialog : FitDialogForm
{
    private readonly DateTimePicker _from, _to;
    private readonly RadioButton _incl, _excl;

    public LedgerLoadDialog(DateTime from, DateTime to)
    {
        Text = "장부에서 불러오기";
        Size = new Size(430, 240);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;

        // Both pickers show only the date, and From and To also drop the time with .Date, so any
        // time of day in the caller's values never reaches the result.
        _from = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
        _to = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
        _from.Value = from;
        _to.Value = to;

        // The include-VAT option starts checked, so VatIncluded is true unless the user picks the
        // other button; both radio buttons sit in the same panel, which makes them mutually
        // exclusive.
        _incl = new RadioButton { Text = "장부 금액에 부가세 포함 (총액 ÷ 1.1 = 공급가액)", AutoSize = true, Checked = true };
        _excl = new RadioButton { Text = "장부 금액이 공급가액 (세액 10% 별도)", AutoSize = true };

        var p = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var range = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        range.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 8, 4, 0) });
        range.Controls.Add(_from);
        range.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(4, 8, 4, 0) });
        range.Controls.Add(_to);
        p.Controls.Add(range);
        p.Controls.Add(_incl);
        p.Controls.Add(_excl);

        var ok = UiHelpers.OutlineButton("불러오기");
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
        btns.Controls.AddRange([ok, cancel]);
        p.Controls.Add(btns);

        Controls.Add(p);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>선택한 기간 시작일(포함).</summary>
    public DateTime From => _from.Value.Date;

    /// <summary>선택한 기간 종료일(포함).</summary>
    public DateTime To => _to.Value.Date;

    /// <summary>장부 금액이 부가세 포함 여부 (true: 포함, false: 공급가액).</summary>
    public bool VatIncluded => _incl.Checked;
}
