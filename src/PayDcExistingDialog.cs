/*
 * Lists a partner's payments that are not yet tied to a slip and links the ones the user ticks to
 * a chosen date range. Rows come from three months before `from` onward, newest first, and each
 * row shows its known period from PayDc.KnownPeriod or a "확인 필요" marker. On confirm, the ticked
 * rows are widened to every listed row in the same payment group for the summary message. Only the
 * ticked ids, the range and the stamp read when the dialog opened are passed to LinkExistingPayDc.
 * Success sets DialogResult.OK, and a caught failure shows its message and closes without it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalvaTec;

sealed class PayDcExistingDialog : Form
{
    readonly DataGridView _grid = UiHelpers.Grid("PayDcExisting");
    internal DataGridView GridForTest => _grid;

    internal PayDcExistingDialog(AppDb db, Partner partner, TransactionKind kind, DateTime from, DateTime to)
    {
        Text = "기존 결제 연결 — " + partner.Name;
        Size = new Size(900, 560);
        MinimumSize = new Size(700, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        Padding = new Padding(16);

        // 날짜 기간 안에 똑 떨어지는 기간이 없어도 골라 이을 수 있게 최근 3개월까지 받는다.
        var first = new DateTimePicker { Value = from.Date, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
        var last = new DateTimePicker { Value = to.Date, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.AllowUserToAddRows = false;
        _grid.Dock = DockStyle.Fill;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "선택", Width = 50 });
        foreach (var (name, header, width) in new[] { ("Date", "날짜", 100), ("Amount", "금액", 110), ("Period", "거래 기간", 190), ("Memo", "비고", 340) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns["Amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        GridLayoutKit.Apply(_grid, "PayDcExisting", new[] { "Pick", "Date", "Amount", "Period" }, null!, null!, null!, null!, new[] { "Memo" });

        var word = PayDc.KindWord(kind);
        // Read before the rows are listed, so the link call at save time receives the state that
        // was current when these rows were shown.
        var stampBefore = db.PayDcStamp(partner.Id);
        var periods = db.GetPayDcPeriods(partner.Id, word);
        // Only payments with TransactionId 0 and a non-zero amount are offered. Payments on the
        // same date are ordered by Id, descending.
        var recent = System.Linq.Enumerable.Where(db.GetPayments(partner.Id, word, from.Date.AddMonths(-3), DateTime.MaxValue),
            p => p.TransactionId == 0 && p.Amount != 0).OrderByDescending(p => p.Date).ThenByDescending(p => p.Id);
        foreach (var pr in recent)
        {
            var known = PayDc.KnownPeriod(db, pr, kind, periods);
            // Values follow the column order Pick, Date, Amount, Period, Memo, and every row
            // starts unticked.
            int r = _grid.Rows.Add(false, pr.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), UiHelpers.Money(pr.Amount),
                known == null ? "확인 필요" : $"{known.From:yyyy-MM-dd} ~ {known.To:yyyy-MM-dd}", pr.Memo);
            // The OK handler casts every row's Tag back to PaymentRecord. Turning off user-added
            // rows keeps an untagged new-row line out of the grid.
            _grid.Rows[r].Tag = pr;
            if (known == null) _grid.Rows[r].Cells["Period"].Style.ForeColor = Color.FromArgb(180, 83, 9);
        }
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
        var ok = UiHelpers.PrimaryButton("선택한 결제 연결");
        var cancel = UiHelpers.OutlineButton("닫기");
        cancel.Click += (_, _) => Close();
        CancelButton = cancel;
        actions.Controls.AddRange(new Control[] { new StandardIconLabel { Text = "거래 기간:", AutoSize = true, Padding = new Padding(0, 8, 4, 0) },
            first, new Label { Text = "~", AutoSize = true, Padding = new Padding(2, 8, 2, 0) }, last, ok, cancel });

        var hint = new StandardIconLabel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary,
            Padding = new Padding(0, 0, 0, 8),
            Text = "이 돈이 어느 기간 거래를 갚은 것인지 선택해 주세요. 날짜와 금액은 바뀌지 않습니다.",
        };
        Controls.Add(_grid); Controls.Add(actions); Controls.Add(hint);

        ok.Click += (_, _) =>
        {
            // Commits a checkbox that is still in edit mode so its Value reflects the last click;
            // otherwise that last toggle could be missed.
            _grid.EndEdit();
            var selected = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["Pick"].Value is true).Select(r => (PaymentRecord)r.Tag!).ToList();
            // No ticks, or a start date after the end date, returns silently and leaves the dialog
            // open.
            if (selected.Count == 0 || first.Value.Date > last.Value.Date) return;
            // Example: ticking payment A in group 7 adds any listed B in group 7 to the count and
            // sum shown, but only A's id is passed to LinkExistingPayDc.
            var groups = selected.Where(p => p.GroupId > 0).Select(p => p.GroupId).ToHashSet();
            var actual = _grid.Rows.Cast<DataGridViewRow>().Select(r => (PaymentRecord)r.Tag!)
                .Where(p => selected.Any(s => s.Id == p.Id) || (p.GroupId > 0 && groups.Contains(p.GroupId))).ToList();
            // The default button is No, so pressing Enter does not confirm.
            if (MessageBox.Show(this,
                $"{partner.Name}\n{actual.Count}건 · 합계 {UiHelpers.Money(actual.Sum(p => p.Amount))}원\n거래 기간: {first.Value:yyyy-MM-dd} ~ {last.Value:yyyy-MM-dd}\n\n이 기간의 돈이 맞습니까?",
                "결제 기간 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                db.LinkExistingPayDc(partner.Id, word, selected.Select(p => p.Id).ToArray(), first.Value.Date, last.Value.Date,
                    stampBefore);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) when (ex is InvalidOperationException or SqliteException or LedgerClosedException)
            {
                MessageBox.Show(this, ex.Message, "결제 기간 확인");
                Close();
            }
        };
    }
}
