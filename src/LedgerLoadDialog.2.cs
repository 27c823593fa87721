/*
 * Modal dialog asking for a date range and whether ledger amounts already include VAT. The caller
 * passes the starting dates, shows it modally, and on OK reads From, To and VatIncluded.
 */
namespace JalvaTec;

/// <summary>세금계산서 화면에서 장부로부터 품목을 가져올 때 묻는 기간·부가세 구분.</summary>
sealed class LedgerLoadDialog : FitDialogForm
{
  private readonly DateTimePicker _from = new() { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
  private readonly DateTimePicker _to = new() { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
  private readonly RadioButton _incl = new() { Text = "장부 금액에 부가세 포함 (총액 ÷ 1.1 = 공급가액)", AutoSize = true, Checked = true };
  private readonly RadioButton _excl = new() { Text = "장부 금액이 공급가액 (세액 10% 별도)", AutoSize = true };

  /// <summary>
  /// Date drops the time of day, so callers get whole-day bounds.
  /// </summary>
  public DateTime From => _from.Value.Date;
  public DateTime To => _to.Value.Date;
  /// <summary>
  /// Both radio buttons sit in the same panel, so they are mutually exclusive and false here means
  /// _excl is chosen.
  /// </summary>
  public bool VatIncluded => _incl.Checked;

  public LedgerLoadDialog(DateTime from, DateTime to)
  {
    Text = "장부에서 불러오기";
    Size = new Size(430, 240);
    StartPosition = FormStartPosition.CenterParent;
    Font = UiHelpers.BaseFont;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MinimizeBox = MaximizeBox = false;
    // DateTimePicker throws if the value falls outside its MinDate–MaxDate range.
    _from.Value = from;
    _to.Value = to;

    var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16), WrapContents = false };
    var rangeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
    rangeRow.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 8, 4, 0) });
    rangeRow.Controls.Add(_from);
    rangeRow.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(4, 8, 4, 0) });
    rangeRow.Controls.Add(_to);
    body.Controls.Add(rangeRow);
    body.Controls.Add(_incl);
    body.Controls.Add(_excl);

    var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
    var ok = UiHelpers.OutlineButton("불러오기");
    // Setting DialogResult on a modal form closes it, and ShowDialog returns this value.
    ok.Click += (_, _) => DialogResult = DialogResult.OK;
    var cancel = UiHelpers.SoftButton("취소");
    cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
    btns.Controls.AddRange(new Control[] { ok, cancel });
    body.Controls.Add(btns);

    Controls.Add(body);
    // Enter triggers ok and Esc triggers cancel.
    AcceptButton = ok;
    CancelButton = cancel;
  }
}
