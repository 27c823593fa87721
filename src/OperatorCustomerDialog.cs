/*
 * Shows one customer's record in a resizable modal window: a grid of label/value pairs at the top,
 * and three tabs for PCs, payments and timeline, all filled once in the constructor from the
 * passed detail. The footer's register button passes the stored database and customer to
 * OperatorPartners.RegisterStore and reports the result in a message box. If the user answers Yes
 * and a page-opening callback was supplied, the dialog asks the callback to open "store_mgmt" and
 * then closes itself. A test-only helper gathers the visible text of every control.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 고객 1곳의 고객 정보 + PC / 결제 이력 / 기록 (운영자 전용).
/// </summary>
internal sealed class OperatorCustomerDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly OperatorCustomerDetail _detail;
    /// <summary>
    /// Optional navigation callback; when it is null the register flow still runs but never
    /// navigates or closes the dialog, even on Yes.
    /// </summary>
    private readonly Action<string>? _openPage;

    public OperatorCustomerDialog(AppDb db, OperatorCustomerDetail detail, Action<string>? openPage)
    {
        _db = db;
        _detail = detail;
        _openPage = openPage;
        var c = detail.Customer;
        Text = "고객 정보 — " + c.Store;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 680);
        MinimumSize = new Size(760, 520);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(14);

        // 정보 카드
        var info = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4,
            BackColor = Color.White, Padding = new Padding(10, 8, 10, 8)
        };
        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Eleven label/value pairs. Status falls back to the raw code when the Korean text is
        // blank, and the expiry gets a days-left suffix only when a date exists.
        var rows = new[]
        {
            ("상호", c.Store),
            ("사업자번호", InputFormat.BusinessNumber(c.BizNo)),
            ("대표자", c.Owner),
            ("전화", c.Phone),
            ("주소", c.Address),
            ("상태", string.IsNullOrWhiteSpace(c.StatusKo) ? c.Status : c.StatusKo),
            ("종료일", string.IsNullOrWhiteSpace(c.Expires)
                ? "정해지지 않음"
                : c.Expires + " (" + OperatorPage.DaysLeftText(c.DaysLeft) + ")"),
            ("요금제", OperatorPage.PlanText(c) is {Length: > 0} plan ? plan : "없음"),
            ("PC 수", $"{c.SeatsUsed}대 사용 / 전체 {c.Seats}대"),
            ("마지막 접속", string.IsNullOrWhiteSpace(c.LastSeen) ? "" : c.LastSeen + " · " + c.Version),
            ("마지막 결제", OperatorPage.LastPaidText(c) is {Length: > 0} paid ? paid : "없음")
        };
        // Pairs go side by side: even indexes use columns 0–1, odd indexes use columns 2–3, and
        // the row is i/2. For example, i=5 (status) lands in columns 2–3 of row 2, and eleven
        // pairs fill six rows with the last row only half used.
        for (var i = 0; i < rows.Length; i++)
        {
            var (label, value) = rows[i];
            // The column index i % 2 * 2 is parsed as (i % 2) * 2, giving 0 or 2 for the label;
            // the value sits one column to its right.
            info.Controls.Add(new StandardIconLabel { Text = label, AutoSize = true, ForeColor = UiTheme.TextMuted, Margin = new Padding(0, 5, 10, 5) }, i % 2 * 2, i / 2);
            info.Controls.Add(new StandardIconLabel
            {
                Text = value, AutoSize = true, MaximumSize = new Size(360, 0), Font = UiHelpers.HeaderFont,
                ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 5, 18, 5)
            }, i % 2 * 2 + 1, i / 2);
        }

        // PC / 결제 / 기록 탭
        var tabs = UiHelpers.Tabs();
        var pcGrid = UiHelpers.Grid();
        pcGrid.Columns.Add("PcName", "PC 이름");
        pcGrid.Columns.Add("LastSeen", "마지막 접속");
        pcGrid.Columns.Add("Version", "버전");
        pcGrid.Columns.Add("Released", "상태");
        foreach (var p in detail.Pcs)
            pcGrid.Rows.Add(p.PcName, p.LastSeen, p.Version, p.Released ? "등록 해제됨" : "사용 중");

        var payGrid = UiHelpers.Grid();
        payGrid.Columns.Add("PaidAt", "결제일");
        payGrid.Columns.Add("Amount", "금액");
        payGrid.Columns.Add("Months", "개월");
        payGrid.Columns.Add("Memo", "메모");
        payGrid.Columns.Add("Cancelled", "취소");
        UiHelpers.RightAlign(payGrid, "Amount", "Months");
        foreach (var py in detail.Payments)
        {
            // Rows.Add returns the new row's index, which the next step uses to grey out cancelled
            // payments; a month count of zero or less is left blank.
            var idx = payGrid.Rows.Add(py.PaidAt, UiHelpers.Money(py.Amount),
                py.Months > 0 ? py.Months.ToString() : "", py.Memo, py.Cancelled ? "취소됨" : "");
            if (py.Cancelled)
                payGrid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.TextFaint;
        }

        var logGrid = UiHelpers.Grid();
        logGrid.Columns.Add("At", "날짜");
        logGrid.Columns.Add("Kind", "종류");
        logGrid.Columns.Add("Content", "내용");
        logGrid.Columns.Add("Amount", "금액");
        logGrid.Columns["Content"].FillWeight = 260;
        UiHelpers.RightAlign(logGrid, "Amount");
        // A null amount and an amount of 0 both give an empty cell.
        foreach (var t in detail.Timeline)
            logGrid.Rows.Add(t.At, t.Kind, t.Content, t.Amount is {} m && m != 0 ? UiHelpers.Money(m) : "");

        // Each tab heading carries the size of its list, e.g. "결제 (3)" for three payments.
        foreach (var (label, grid) in new (string, DataGridView)[]
        {
            ($"PC ({detail.Pcs.Count})", pcGrid), ($"결제 ({detail.Payments.Count})", payGrid), ($"기록 ({detail.Timeline.Count})", logGrid)
        })
        {
            var tab = new TabPage(label) { Padding = new Padding(6) };
            tab.Controls.Add(grid);
            tabs.TabPages.Add(tab);
        }

        // The tab control sits inside a padded panel, which keeps it apart from the info card and
        // the footer.
        var tabHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 6) };
        tabHost.Controls.Add(tabs);

        // 등록 버튼 행
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true, Padding = new Padding(0, 6, 0, 0)
        };
        var closeButton = UiHelpers.SoftButton("닫기");
        closeButton.DialogResult = DialogResult.Cancel;
        var registerButton = UiHelpers.PrimaryButton("🧾 이 고객을 매출처(거래처)로 등록");
        registerButton.Click += (_, _) => RegisterAsStore();
        // The flow runs right to left, so the control added first sits rightmost: Close at the far
        // right, then the register button, then the note to its left.
        footer.Controls.Add(closeButton);
        footer.Controls.Add(registerButton);
        footer.Controls.Add(new StandardIconLabel
        {
            Text = "구독료 세금계산서 발행용 — 상호·사업자번호·대표자·주소·전화만 매출처에 저장합니다.",
            AutoSize = true, ForeColor = UiTheme.TextMuted, Margin = new Padding(0, 10, 10, 0)
        });

        // The Fill panel is added first, which puts it at the front of the z-order; WinForms docks
        // it last, so it takes the space left between the top card and the bottom footer.
        Controls.Add(tabHost);
        Controls.Add(footer);
        Controls.Add(info);
        // Esc now triggers Close, which ends the dialog with Cancel.
        CancelButton = closeButton;
    }

    // 테스트 전용 — 화면에 보이는 글자를 모두 모은다.
    internal IReadOnlyList<string> TextsForTest()
    {
        // Walks depth-first from the form itself, so the window title comes first; controls with
        // empty Text are skipped.
        var acc = new List<string>();
        void Walk(Control c)
        {
            if (!string.IsNullOrEmpty(c.Text)) acc.Add(c.Text);
            foreach (Control x in c.Controls) Walk(x);
        }
        Walk(this);
        return acc;
    }

    private void RegisterAsStore()
    {
        try
        {
            var r = OperatorPartners.RegisterStore(_db, _detail.Customer);
            // A null Partner means nothing was registered, and the returned message explains why.
            if (r.Partner is null)
            {
                MessageBox.Show(this, r.Message, "매출처 등록", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The question's wording depends on whether the store record was newly created.
            var ask = r.Created ? "\n\n매출처 관리를 열어 확인할까요?" : "\n\n매출처 관리를 열까요?";
            if (MessageBox.Show(this, r.Message + ask, "매출처 등록", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                && _openPage is not null)
            {
                _openPage("store_mgmt");
                Close();
            }
        }
        catch (ReadOnlyModeException ex)
        {
            // A read-only refusal is shown as information, while any other failure is shown as a
            // warning after a fixed prefix.
            MessageBox.Show(this, ex.Message, "매출처 등록", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "매출처로 등록하지 못했습니다.\n" + ex.Message, "매출처 등록", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
