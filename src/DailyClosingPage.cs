/*
 * Builds a one-day closing screen. The date picker feeds Rebuild, which clears the body and
 * refills it with four total cards, a net cash-flow line, a per-partner sales grid and a grid of
 * next-day delivery orders. Totals is shared by the cards and by BuildSummaryText, so the screen
 * and the sent report run the same queries for the chosen date. Nothing is cached, so each rebuild
 * or send queries the database again. SendSummaryAsync checks the bot token and chat ID settings
 * before it posts the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

// 일일마감 요약 + 매출처별 요약 + 내일 배송 예정 + 텔레그램 보고서 전송
internal sealed class DailyClosingPage : UserControl
{
    private readonly AppDb _db;
    private readonly TableLayoutPanel _body;
    /// <summary>
    /// Through Day, this picker is the only date input; changing it has no effect until the query
    /// button is clicked, because only that click and the constructor call Rebuild.
    /// </summary>
    private readonly DateTimePicker _date = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd (ddd)" };
    private static readonly Color TextDark = UiTheme.TextStrong;
    private static readonly Color BorderLite = UiTheme.BorderLight;
    /// <summary>
    /// These fonts are shared by every card, and CardHeight derives the card row height from their
    /// Height values.
    /// </summary>
    private static readonly Font CardTitleFont = new("맑은 고딕", 9F, FontStyle.Bold);
    private static readonly Font CardValueFont = new("맑은 고딕", 15F, FontStyle.Bold);
    private static readonly Font CardSubFont = new("맑은 고딕", 8.5F);

    public DailyClosingPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        AutoScroll = true;
        _date.Value = DateTime.Today;

        // The root docks to the top with AutoSize, so the page's AutoScroll can scroll once the
        // content is taller than the view.
        var root = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(10, 6, 10, 8) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 8) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🌙 일일마감", "날짜를 선택해 하루 매출·매입·수금·지급 요약과 내일 배송 예정을 한 화면에서 확인하고 텔레그램으로 전송합니다."));
        _date.Margin = new Padding(0, 2, 6, 2);
        bar.Controls.Add(_date);
        var by = UiHelpers.ToolbarButton("조회");
        by.Click += (_, _) => Rebuild();
        bar.Controls.Add(by);
        var send = UiHelpers.ToolbarPrimaryButton("📨 마감요약 텔레그램");
        send.Click += async (_, _) => await SendSummaryAsync();
        // Visibility is decided once, at construction.
        send.Visible = FeatureAccess.TelegramOpen(_db);
        bar.Controls.Add(send);
        root.Controls.Add(bar);

        _body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.Controls.Add(_body);
        Rebuild();
    }

    /// <summary>
    /// Dropping the time of day lets the same value serve as both start and end bound of a one-day
    /// query.
    /// </summary>
    private DateTime Day => _date.Value.Date;

    /// <summary>
    /// Sale and purchase amounts and counts come from that day's ledger rows; counts are rows, not
    /// distinct partners.
    /// </summary>
    private (decimal saleAmt, int saleCnt, decimal purAmt, int purCnt, decimal cashIn, decimal cashOut) Totals()
    {
        var day = Day;
        var sales = _db.GetLedgerRows(TransactionKind.Sale, null, day, day);
        var purs = _db.GetLedgerRows(TransactionKind.Purchase, null, day, day);
        // Payments whose memo PaymentKinds marks as a discount are left out, e.g. a 50,000
        // collection plus a 5,000 discount entry gives cashIn 50,000.
        var pays = _db.GetPayments(null, "수금", day, day).Where(x => !PaymentKinds.IsDiscount(x.Memo)).Sum(x => x.Amount);
        var out_ = _db.GetPayments(null, "지급", day, day).Where(x => !PaymentKinds.IsDiscount(x.Memo)).Sum(x => x.Amount);
        return (sales.Sum(x => x.TotalAmount), sales.Count, purs.Sum(x => x.TotalAmount), purs.Count, pays, out_);
    }

    private void Rebuild()
    {
        // Clearing first keeps repeated queries from stacking duplicate sections.
        _body.Controls.Clear();
        var t = Totals();
        // Compact mode is read on every rebuild, so the layout follows the current screen mode.
        bool compact = ScreenMode.IsCompact;

        // The card row is not autosized, so its height comes from CardHeight; the four 25% columns
        // split the width evenly.
        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = CardHeight(compact),
            ColumnCount = 4,
            Margin = new Padding(0, 0, 0, compact ? 8 : 10)
        };
        for (int i = 0; i < 4; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        cards.Controls.Add(MakeCard("📤 오늘 매출", t.saleAmt, $"{t.saleCnt}건", UiTheme.Success), 0, 0);
        cards.Controls.Add(MakeCard("📥 오늘 매입", t.purAmt, $"{t.purCnt}건", Color.FromArgb(37, 99, 235)), 1, 0);
        cards.Controls.Add(MakeCard("💰 오늘 수금", t.cashIn, "입금", Color.FromArgb(124, 58, 237)), 2, 0);
        cards.Controls.Add(MakeCard("💸 오늘 지급", t.cashOut, "출금", UiTheme.Warning), 3, 0);
        _body.Controls.Add(cards);

        // For example, cashIn 300,000 and cashOut 450,000 give net −150,000: Math.Abs feeds Money
        // 150,000, the "−" sign is prefixed and the line turns the danger colour. The
        // sales-minus-purchases figure is passed to Money as is.
        var net = t.cashIn - t.cashOut;
        _body.Controls.Add(new StandardIconLabel
        {
            Text = $"오늘 자금 흐름(수금−지급): {(net >= 0 ? "+" : "−")}{UiHelpers.Money(Math.Abs(net))}원   ·   매출−매입: {UiHelpers.Money(t.saleAmt - t.purAmt)}원",
            Dock = DockStyle.Top,
            AutoSize = true,
            Font = UiHelpers.SummaryFont,
            ForeColor = net >= 0 ? UiTheme.Success : UiTheme.Danger,
            Margin = new Padding(2, 0, 0, compact ? 8 : 16)
        });

        // In compact mode both panels go side by side in a fixed 300-pixel row, and Fill docking
        // replaces their own Top docking; otherwise they stack with their own 200-pixel heights.
        if (compact)
        {
            // 컴팩트 화면: 매출처별 요약 + 내일 배송을 가로 배치
            var lower = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 300,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            lower.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var leftPanel = MakeSaleByPartner();
            leftPanel.Dock = DockStyle.Fill;
            leftPanel.Margin = new Padding(0, 0, 8, 0);
            var rightPanel = MakeTomorrowDelivery();
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.Margin = new Padding(8, 0, 0, 0);
            lower.Controls.Add(leftPanel, 0, 0);
            lower.Controls.Add(rightPanel, 1, 0);
            _body.Controls.Add(lower);
        }
        else
        {
            _body.Controls.Add(MakeSaleByPartner());
            _body.Controls.Add(MakeTomorrowDelivery());
        }
    }

    /// <summary>
    /// Sums the title height plus 4, the value height plus 6 and the sub height plus 2, then adds
    /// vertical padding. With font heights of 16, 27 and 15 and non-compact padding, that is 20 +
    /// 33 + 17 + 20 = 90.
    /// </summary>
    private static int CardHeight(bool compact)
    {
        // These pad values equal the card's top plus bottom Padding: 10+10 normally, 6+6 when
        // compact.
        int pad = compact ? 12 : 20;
        return CardTitleFont.Height + 4
             + CardValueFont.Height + 6
             + CardSubFont.Height + 2
             + pad;
    }

    private static Control MakeCard(string title, decimal value, string sub, Color color)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Margin = new Padding(0, 0, 16, 0),
            Padding = new Padding(18, 10, 18, 10)
        };
        // The border is drawn on every paint, one pixel inside the width and height, so the right
        // and bottom edges stay visible.
        card.Paint += (_, e) =>
        {
            using var edge = new Pen(BorderLite);
            e.Graphics.DrawRectangle(edge, 0, 0, card.Width - 1, card.Height - 1);
        };
        if (ScreenMode.IsCompact)
            card.Padding = new Padding(16, 6, 16, 6);
        card.Controls.Add(new StandardIconLabel
        {
            Text = sub,
            Dock = DockStyle.Bottom,
            Height = CardSubFont.Height + 2,
            Font = CardSubFont,
            ForeColor = UiTheme.TextSecondary
        });
        card.Controls.Add(new StandardIconLabel
        {
            Text = UiHelpers.Money(value) + "원",
            Dock = DockStyle.Fill,
            Font = CardValueFont,
            ForeColor = color,
            TextAlign = ContentAlignment.MiddleLeft
        });
        card.Controls.Add(new StandardIconLabel
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = CardTitleFont.Height + 4,
            Font = CardTitleFont,
            ForeColor = TextDark
        });
        // Moves the Fill value label to index 0, so it is docked last, after the title has taken
        // the top edge and the sub label the bottom. Without this the value label would fill first
        // and overlap the sub label.
        card.Controls.SetChildIndex(card.Controls[1], 0);
        return card;
    }

    private Control MakeSaleByPartner()
    {
        var g = new StandardIconGroupBox
        {
            Text = "🛒  오늘 매출처별 요약",
            Dock = DockStyle.Top,
            Height = 200,
            Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold),
            ForeColor = TextDark,
            Padding = new Padding(8),
            Margin = new Padding(0, 0, 0, 16)
        };
        var grid = MakeGrid();
        grid.Columns.Add("Partner", "매출처");
        grid.Columns.Add("Count", "건수");
        grid.Columns.Add("Total", "매출합계");
        grid.Columns["Partner"]!.Width = 200;
        grid.Columns["Count"]!.Width = 80; grid.Columns["Count"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        grid.Columns["Total"]!.Width = 140; grid.Columns["Total"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        var day = Day;
        var rows = _db.GetLedgerRows(TransactionKind.Sale, null, day, day);
        // Rows are grouped by partner name, so two partners with the same name merge. For example,
        // A with 30,000 and 20,000 and B with 70,000 list B (1, 70,000) before A (2, 50,000).
        foreach (var r in rows.GroupBy(x => x.PartnerName).Select(x => new { Name = x.Key, Count = x.Count(), Total = x.Sum(y => y.TotalAmount) }).OrderByDescending(x => x.Total))
            grid.Rows.Add(r.Name, r.Count, UiHelpers.Money(r.Total));
        // When there are no sales, one placeholder row with blank count and total cells is shown
        // instead of an empty grid.
        if (grid.Rows.Count == 0) grid.Rows.Add("(오늘 매출 없음)", "", "");
        g.Controls.Add(grid);
        return g;
    }

    private Control MakeTomorrowDelivery()
    {
        // Tomorrow is relative to the selected date, not to the current date.
        var day = Day.AddDays(1);
        var g = new StandardIconGroupBox
        {
            Text = $"🚚  내일({day:MM-dd}) 배송 예정",
            Dock = DockStyle.Top,
            Height = 200,
            Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold),
            ForeColor = TextDark,
            Padding = new Padding(8),
            Margin = new Padding(0, 0, 0, 8)
        };
        var grid = MakeGrid();
        grid.Columns.Add("Store", "거래처");
        grid.Columns.Add("Product", "품목");
        grid.Columns.Add("Qty", "수량");
        grid.Columns["Store"]!.Width = 160;
        grid.Columns["Product"]!.Width = 220;
        grid.Columns["Qty"]!.Width = 100; grid.Columns["Qty"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        foreach (var o in _db.GetDeliveryOrders(day, day, ""))
            grid.Rows.Add(o.StoreName, o.ProductName, $"{o.Quantity:#,0.##}{o.Unit}");
        if (grid.Rows.Count == 0) grid.Rows.Add("(내일 배송 예정 없음)", "", "");
        g.Controls.Add(grid);
        return g;
    }

    private static DataGridView MakeGrid()
    {
        var grid = UiHelpers.Grid(null);
        // Turning off auto-sizing lets the fixed column widths set by each caller take effect.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.BackgroundColor = GridLayoutKit.EmptyAreaColor;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        return grid;
    }

    /// <summary>
    /// Reuses Totals, so the message matches the cards. The net line uses the same sign handling as
    /// the screen.
    /// </summary>
    private string BuildSummaryText()
    {
        var t = Totals();
        var tomorrow = Day.AddDays(1);
        // The delivery figure is the number of order rows for the next day, not a quantity sum.
        int tomorrowCnt = _db.GetDeliveryOrders(tomorrow, tomorrow, "").Count;
        decimal net = t.cashIn - t.cashOut;
        return
            $"📋 <b>{Day:yyyy-MM-dd (ddd)} 일일마감</b>\n" +
            $"━━━━━━━━━━━━━━\n" +
            $"📤 매출  {UiHelpers.Money(t.saleAmt)}원 ({t.saleCnt}건)\n" +
            $"📥 매입  {UiHelpers.Money(t.purAmt)}원 ({t.purCnt}건)\n" +
            $"💰 수금  {UiHelpers.Money(t.cashIn)}원\n" +
            $"💸 지급  {UiHelpers.Money(t.cashOut)}원\n" +
            $"━━━━━━━━━━━━━━\n" +
            $"자금흐름(수금−지급) {(net >= 0 ? "+" : "−")}{UiHelpers.Money(Math.Abs(net))}원\n" +
            $"🚚 내일 배송 예정 {tomorrowCnt}건";
    }

    private async Task SendSummaryAsync()
    {
        // Both settings are trimmed, so whitespace-only values count as missing and nothing is
        // sent.
        if (_db.GetSetting("telegram.bot_token", "").Trim().Length == 0 || _db.GetSetting("telegram.chat_id", "").Trim().Length == 0)
        {
            MessageBox.Show(this, "텔레그램 봇 토큰과 채팅 ID가 필요합니다.\n8.시스템 > 환경설정 > 텔레그램 봇 탭에서 먼저 저장하세요.", "마감요약 전송");
            return;
        }
        // The returned flag only picks the dialog icon; the message is shown whether or not the
        // send succeeded.
        var (ok, message) = await TelegramService.SendMessageAsync(_db, BuildSummaryText());
        MessageBox.Show(this, message, "마감요약 전송", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
