/*
 * Builds a fixed dialog that loads one TelegramInboxItem into editors, then rebuilds a new item
 * from them when the user saves. The constructor lays out a four-column TableLayoutPanel through
 * two row helpers, fills the inputs from Value, and adds the button row. The caller reads Value
 * after a DialogResult of OK. Cancel leaves Value as it was passed in, or as the default item when
 * none was given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class TelegramInboxEditForm : FitDialogForm
{
    /// <summary>
    /// Captured once so that Save writes the same id back. It is 0 when no item was passed.
    /// </summary>
    private readonly long _id;
    public TelegramInboxItem Value { get; private set; }

    private readonly DateTimePicker _receivedAt = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd HH:mm"
    };

    private readonly TextBox _sender = new();
    private readonly TextBox _fileName = new();
    private readonly ComboBox _mode = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList
    };
    private readonly ComboBox _status = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList
    };
    private readonly TextBox _result = new();
    private readonly TextBox _memo = new()
    {
        Multiline = true,
        Height = 70
    };

    public TelegramInboxEditForm(TelegramInboxItem item)
    {
        _id = item?.Id ?? 0;
        // A null item is replaced by a blank purchase record with id 0, the first status string
        // and the current time.
        Value = item ?? new TelegramInboxItem(0, DateTime.Now, "", "", "대기", "", "", "purchase", "");

        Text = "매입 수신함 기록 — " + MobileInbox.SourceLabel(Value);
        Size = new Size(600, 360);
        MinimumSize = new Size(520, 330);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 14, 16, 10),
            RowCount = 6,
            ColumnCount = 4
        };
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
        _receivedAt.Value = Value.ReceivedAt;
        _sender.Text = Value.Sender;
        _fileName.Text = Value.FileName;
        // Any mode other than "sale" maps to index 0, so an empty or unknown mode such as "x"
        // shows as the first entry and saves back as "purchase".
        _mode.SelectedIndex = Value.Mode == "sale" ? 1 : 0;
        // Only an exact "처리완료" selects index 1. Every other status loads as the first item and is
        // saved that way.
        _status.SelectedIndex = Value.Status == "처리완료" ? 1 : 0;
        _result.Text = Value.ResultSummary;
        _memo.Text = Value.Memo;

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft
        };
        var save = UiHelpers.PrimaryButton("저장(F5)");
        save.Click += (_, _) => Save();
        var cancel = UiHelpers.SoftButton("취소(Esc)");
        // Value is not touched here, so the caller still sees the original record.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);

        // This style becomes row 5 only because the five helper calls above already added rows 0
        // to 4 in order. Its 100 percent height takes whatever space is left for the buttons.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(actions, 0, 5);
        root.SetColumnSpan(actions, 4);

        AcceptButton = save;
        CancelButton = cancel;
    }

    private static void AddPairRow(TableLayoutPanel root, int row, string l1, Control c1, string l2, Control c2)
    {
        c1.Dock = DockStyle.Fill;
        c2.Dock = DockStyle.Fill;
        // Each helper call appends exactly one RowStyle, so the row argument must match the order
        // of the calls.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        root.Controls.Add(new StandardIconLabel { Text = l1, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        root.Controls.Add(c1, 1, row);
        // The left padding separates the second label from the first input.
        root.Controls.Add(new StandardIconLabel { Text = l2, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) }, 2, row);
        root.Controls.Add(c2, 3, row);
    }

    private static void AddSpanRow(TableLayoutPanel root, int row, string label, Control input, int height)
    {
        input.Dock = DockStyle.Fill;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(new StandardIconLabel { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        root.Controls.Add(input, 1, row);
        // Spanning columns 1 to 3 makes the input fill the full width beside its label.
        root.SetColumnSpan(input, 3);
    }

    private void Save()
    {
        // The source is copied from the current Value, because this dialog has no field for it.
        Value = new TelegramInboxItem(
            _id,
            _receivedAt.Value,
            _sender.Text,
            _fileName.Text,
            Convert.ToString(_status.SelectedItem) ?? "대기",
            _result.Text,
            _memo.Text,
            _mode.SelectedIndex == 1 ? "sale" : "purchase",
            MobileInbox.SourceOf(Value));
        DialogResult = DialogResult.OK;
    }
}
