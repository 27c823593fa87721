/*
 * Matches each item a store ordered against the lines of a sales transaction, producing reply rows
 * that record which line was sent (or sold out) and the conversion factor. The grid is filled from
 * the rows passed in, and each grid row keeps its source row in Tag. Accept turns the edited cells
 * back into new row records. The combo choices are text labels made by LineText, so Accept finds
 * the chosen line index by rebuilding the same labels and searching for the picked text. Result
 * stays null unless Accept completes.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 매출전표로 발주 회신 — 거래처가 발주한 품목마다 이 전표의 어느 줄로 보냈는지(없으면 품절)와 환산 수량을 맞춘다.
/// 확인하면 맞춘 줄이 Result 에 담긴다.
/// </summary>
internal sealed class PoSaleReplyDialog : FitDialogForm
{
    /// <summary>
    /// Always the first choice, so choice k+1 is transaction line k.
    /// </summary>
    private const string SoldOut = "(품절 — 못 보냄)";
    private readonly PoSaleReply.OpenOrder _order;
    private readonly TransactionDraft _tx;
    private readonly DataGridView _grid = UiHelpers.Grid("PoSaleReply");

    /// <summary>확인한 연결(취소면 null).</summary>
    internal List<PoSaleReply.Row>? Result { get; private set; }

    public PoSaleReplyDialog(PoSaleReply.OpenOrder order, TransactionDraft tx, List<PoSaleReply.Row> rows)
    {
        _order = order;
        _tx = tx;
        Text = $"발주 회신 — {order.StoreName} {order.OrderDate:M/d} 발주";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 560);
        Font = UiHelpers.BaseFont;
        var choices = new List<string> { SoldOut };
        choices.AddRange(tx.Lines.Select((l, i) => LineText(i, l)));
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Remote", HeaderText = "발주 품목", Width = 240, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ordered", HeaderText = "발주 수량", Width = 80, ReadOnly = true });
        var line = new DataGridViewComboBoxColumn { Name = "Line", HeaderText = "보낸 전표 줄", Width = 300, FlatStyle = FlatStyle.Flat };
        line.Items.AddRange(choices.ToArray());
        _grid.Columns.Add(line);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Factor", HeaderText = "환산(발주 1 = 우리 ?)", Width = 140 });
        foreach (var r in rows)
        {
            // A LineIndex outside the transaction's lines shows as sold out; for example LineIndex
            // 2 selects choices[3], the third line's label.
            var i = _grid.Rows.Add(r.Remote.Name + (r.Remote.Spec.Length > 0 ? " " + r.Remote.Spec : ""),
                r.Remote.Quantity.ToString("#,0.###") + r.Remote.Unit,
                r.LineIndex >= 0 && r.LineIndex < tx.Lines.Count ? choices[r.LineIndex + 1] : SoldOut,
                (r.Factor > 0 ? r.Factor : 1m).ToString("0.######", CultureInfo.InvariantCulture));
            _grid.Rows[i].Tag = r;
        }
        var note = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 8, 10, 0), ForeColor = UiTheme.TextSecondary,
            Text = "발주 품목마다 보낸 전표 줄을 고르세요. 발주에 없는 전표 줄은 추가분으로, 고르지 않은 품목은 품절로 보냅니다." };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        var send = UiHelpers.PrimaryButton("회신 보내기");
        send.Click += (_, _) => Accept();
        var cancel = UiHelpers.SoftButton("그만두기");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bottom.Controls.AddRange(new Control[] { send, cancel });
        Controls.Add(_grid);
        Controls.Add(note);
        Controls.Add(bottom);
        CancelButton = cancel;
    }

    /// <summary>
    /// Labels begin with the 1-based line number, which makes each label unique and lets Accept map
    /// a picked label back to exactly one index.
    /// </summary>
    private static string LineText(int i, TransactionLine l)
        => $"{i + 1}. {l.ProductName}{(string.IsNullOrEmpty(l.Spec) ? "" : " " + l.Spec)} {l.Quantity:#,0.###}{l.Unit}";

    private void Accept()
    {
        // Commits a pending combo or factor edit so the loop reads the final cell values.
        _grid.EndEdit();
        var result = new List<PoSaleReply.Row>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var r = (PoSaleReply.Row)row.Tag;
            var picked = Convert.ToString(row.Cells["Line"].Value) ?? SoldOut;
            // Sold out maps to -1; any other label is looked up among freshly built labels for the
            // same lines.
            var index = picked == SoldOut ? -1 : _tx.Lines.Select((l, i) => LineText(i, l)).ToList().IndexOf(picked);
            // Every row's factor is checked, sold-out rows included. The first invalid one shows a
            // message and returns with Result unset, and the dialog stays open.
            if (!decimal.TryParse(Convert.ToString(row.Cells["Factor"].Value), NumberStyles.Number, CultureInfo.InvariantCulture, out var factor) || factor <= 0)
            {
                MessageBox.Show(this, $"'{row.Cells["Remote"].Value}'의 환산 수량을 0보다 큰 수로 적어 주세요.", Text);
                return;
            }
            // Sold-out rows get factor 0 and Linked false; linked rows keep the entered factor.
            result.Add(r with { LineIndex = index, Factor = index >= 0 ? factor : 0m, Linked = index >= 0 });
        }
        Result = result;
        DialogResult = DialogResult.OK;
        Close();
    }
}
