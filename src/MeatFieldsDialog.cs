/*
 * Shows a modal form with one labeled text box per label, each prefilled from the matching value,
 * and returns the trimmed edited texts through Values. Closing by any route other than OK asks for
 * confirmation, but only if the texts have changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class MeatFieldsDialog : Form
{
    private readonly List<TextBox> _fields = [];
    /// <summary>
    /// Reads the live text boxes in label order and builds a new array on each call.
    /// </summary>
    public string[] Values => _fields.Select(f => f.Text.Trim()).ToArray();

    public MeatFieldsDialog(string title, string[] labels, string[] values)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        Width = 670;
        // Each row adds 52 pixels, so three labels give 135 + 156 = 291.
        Height = 135 + labels.Length * 52;
        MinimumSize = new Size(600, Height);
        MaximizeBox = false;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = labels.Length + 1 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(panel);
        for (var i = 0; i < labels.Length; i++)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            panel.Controls.Add(new Label { Text = labels[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
            // Values are indexed by label position, so the values array must be at least as long
            // as labels.
            var field = new TextBox { Text = values[i], Dock = DockStyle.Fill };
            _fields.Add(field);
            panel.Controls.Add(field, 1, i);
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([ok, cancel]);
        // The buttons go in the extra final row, in the text-box column.
        panel.Controls.Add(buttons, 1, labels.Length);
        AcceptButton = ok;
        CancelButton = cancel;
        FormClosing += (_, e) =>
        {
            // Both sides are trimmed, so an edit that only adds or removes surrounding spaces
            // closes without asking; any answer but Yes cancels the close.
            if (DialogResult != DialogResult.OK && !Values.SequenceEqual(values.Select(v => v.Trim())) &&
                MessageBox.Show(this, "입력한 내용을 저장하지 않고 닫을까요?", "작성 중인 내용", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        };
    }
}
