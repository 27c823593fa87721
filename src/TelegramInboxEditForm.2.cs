/*
 * A modal dialog for editing one inbox record. The constructor copies the given item, or a new
 * default record when the item is null, into controls laid out in a four-column table. Save builds
 * a new record from the controls, keeping the original id and source, and closes the dialog with
 * OK. Callers read Value after the dialog closes; on cancel it still holds the input item or the
 * default.
 */
namespace JalvaTec;

using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class TelegramInboxEditForm : FitDialogForm
{
    /// <summary>
    /// Kept apart from Value so Save reuses the original id; it is 0 when the constructor gets
    /// null, so new records are saved with id 0.
    /// </summary>
    private readonly long _id;
    private readonly DateTimePicker _receivedAt = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm" };
    private readonly TextBox _sender = new();
    private readonly TextBox _fileName = new();
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _result = new();
    private readonly TextBox _memo = new() { Multiline = true, Height = 70 };
    public TelegramInboxItem Value { get; private set; }

    public TelegramInboxEditForm(TelegramInboxItem item)
    {
        _id = item?.Id ?? 0;
        // After this line Value is never null: a null item becomes a record with id 0, the current
        // time, the default status and mode "purchase".
        Value = item ?? new TelegramInboxItem(0L, DateTime.Now, "", "", "대기", "", "", "purchase", "");
        Text = "매입 수신함 기록 — " + MobileInbox.SourceLabel(Value);
        Size = new Size(600, 360);
        MinimumSize = new Size(520, 330);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;

        // The table has five field rows plus a button row, with fixed-width label columns and
        // percent-width input columns side by side.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 10), RowCount = 6, ColumnCount = 4 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        Controls.Add(root);

        AddPairRow(root, 0, "수신일시", _receivedAt, "보낸사람", _sender);
        AddPairRow(root, 1, "구분", _mode, "상태", _status);
        AddSpanRow(root, 2, "파일명", _fileName, 38);
        AddSpanRow(root, 3, "스캔결과", _result, 38);
        AddSpanRow(root, 4, "메모", _memo, 74);

        _mode.Items.AddRange(new object[] { "📥 매입", "📤 매출" });
        _status.Items.AddRange(new object[] { "대기", "처리완료" });
        // DateTimePicker throws if this date falls outside its MinDate..MaxDate range.
        _receivedAt.Value = Value.ReceivedAt;
        _sender.Text = Value.Sender;
        _fileName.Text = Value.FileName;
        // Only "sale" selects the second entry; any other stored mode shows the first entry and is
        // saved back as "purchase".
        _mode.SelectedIndex = Value.Mode == "sale" ? 1 : 0;
        _status.SelectedIndex = Value.Status == "처리완료" ? 1 : 0;
        _result.Text = Value.ResultSummary;
        _memo.Text = Value.Memo;

        // Right-to-left flow puts the first-added save button at the right edge and cancel to its
        // left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = UiHelpers.PrimaryButton("저장(F5)");
        save.Click += (_, _) => Save();
        var cancel = UiHelpers.SoftButton("취소(Esc)");
        // Setting DialogResult on a modal form closes it, so no explicit Close call is needed.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        // This style belongs to row 5 only because rows 0 to 4 added their styles first; it gives
        // the button row the remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(buttons, 0, 5);
        root.SetColumnSpan(buttons, 4);
        AcceptButton = save;
        CancelButton = cancel;
    }

    /// <summary>
    /// Adds a 38-pixel row with a label and control in columns 0–1 and another pair in columns 2–3.
    /// The second label is indented 10 pixels. Row styles are appended, so calls must come in row
    /// order.
    /// </summary>
    private static void AddPairRow(TableLayoutPanel root, int row, string l1, Control c1, string l2, Control c2)
    {
        c1.Dock = DockStyle.Fill;
        c2.Dock = DockStyle.Fill;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        root.Controls.Add(new StandardIconLabel { Text = l1, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        root.Controls.Add(c1, 1, row);
        root.Controls.Add(new StandardIconLabel { Text = l2, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) }, 2, row);
        root.Controls.Add(c2, 3, row);
    }

    /// <summary>
    /// Places the label in column 0 and stretches the input across columns 1 to 3 at the given
    /// fixed height.
    /// </summary>
    private static void AddSpanRow(TableLayoutPanel root, int row, string label, Control input, int height)
    {
        input.Dock = DockStyle.Fill;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(new StandardIconLabel { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        root.Controls.Add(input, 1, row);
        root.SetColumnSpan(input, 3);
    }

    private void Save()
    {
        // The source is read from the previous Value before it is replaced. For example, editing a
        // record from a given source keeps that source unchanged.
        Value = new TelegramInboxItem(
            _id, _receivedAt.Value, _sender.Text, _fileName.Text,
            Convert.ToString(_status.SelectedItem) ?? "대기", _result.Text, _memo.Text,
            _mode.SelectedIndex == 1 ? "sale" : "purchase",
            MobileInbox.SourceOf(Value));
        DialogResult = DialogResult.OK;
    }
}
