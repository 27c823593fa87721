namespace JalvaTec;

/// <summary>
/// 거래처 명단의 카드 보기 — 거래처마다 한 장: 고른 기간의 매출(매입) 합계, 건수, 최근 거래일, 잔액.
/// 카드를 두 번 누르면 CardOpened로 알린다(명단이 월별·일별 거래 창을 연다).
/// </summary>
internal sealed class PartnerCardBoard : UserControl
{
    internal enum BoardPeriod { Month, Quarter, Year }
    internal static readonly string[] PeriodLabels = ["이번 달", "최근 3개월", "올해"];

    internal sealed record Card(Partner Partner, decimal Balance, decimal Amount, int Count, DateTime LastDate);

    private readonly FlowLayoutPanel _bar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(0, 2, 0, 4) };
    private readonly FlowLayoutPanel _cards = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.PanelBg };
    private readonly List<Button> _periodButtons = [];
    private List<(Partner Partner, decimal Balance)> _partners = [];
    private bool _built;
    private Button[] _extra = [];

    /// <summary>기간 합계를 읽을 장부. 명단이 만들 때 넘긴다.</summary>
    internal AppDb? Db { get; set; }
    internal BoardPeriod Period { get; private set; } = BoardPeriod.Month;
    internal List<Card> Cards { get; } = [];
    internal event Action<Partner>? CardOpened;

    /// <summary>카드 보기 윗줄 오른쪽에 붙는 단추(등록 등).</summary>
    internal Button[] ExtraDetailButtons
    {
        get => _extra;
        set
        {
            foreach (var b in _extra) _bar.Controls.Remove(b);
            _extra = value;
            _bar.Controls.AddRange(value);
        }
    }

    public PartnerCardBoard()
    {
        for (int i = 0; i < PeriodLabels.Length; i++)
        {
            var period = (BoardPeriod)i;
            var button = UiHelpers.QuickRangeButton(PeriodLabels[i]);
            button.Click += (_, _) => SetPeriod(period);
            _periodButtons.Add(button);
            _bar.Controls.Add(button);
        }
        Controls.Add(_cards);
        Controls.Add(_bar);
        MarkPeriod();
        VisibleChanged += (_, _) => { if (Visible) EnsureBuilt(); };
    }

    internal void SetPeriod(BoardPeriod period)
    {
        Period = period;
        MarkPeriod();
        _built = false;
        if (Visible) EnsureBuilt();
    }

    /// <summary>명단이 새로 읽은 거래처와 잔액. 보이는 중이면 바로 다시 그린다.</summary>
    internal void SetPartners(IEnumerable<(Partner Partner, decimal Balance)> partners)
    {
        _partners = partners.ToList();
        _built = false;
        if (Visible) EnsureBuilt();
    }

    internal (DateTime From, DateTime To) PeriodRange(DateTime today) => Period switch
    {
        BoardPeriod.Quarter => (today.AddMonths(-3).AddDays(1), today),
        BoardPeriod.Year => (new DateTime(today.Year, 1, 1), today),
        _ => (new DateTime(today.Year, today.Month, 1), today),
    };

    /// <summary>카드 목록을 (아직 안 만들었으면) 만든다. 매출처는 매출, 매입처는 매입 합계.</summary>
    internal void EnsureBuilt()
    {
        if (_built) return;
        _built = true;
        Cards.Clear();
        var (from, to) = PeriodRange(DateTime.Today);
        var sales = Db?.AggCachedPartnerLedgerSummaries(TransactionKind.Sale, from, to);
        var purchases = Db?.AggCachedPartnerLedgerSummaries(TransactionKind.Purchase, from, to);
        foreach (var (partner, balance) in _partners)
        {
            var source = partner.Kind == PartnerKind.Store ? sales : purchases;
            AppDb.AggPartnerLedgerSummary? sum = null;
            source?.TryGetValue(partner.Id, out sum);
            Cards.Add(new Card(partner, balance, sum?.Total ?? 0, sum?.Count ?? 0, sum?.LastDate ?? DateTime.MinValue));
        }
        _cards.SuspendLayout();
        foreach (Control old in _cards.Controls.Cast<Control>().ToList()) old.Dispose();
        foreach (var card in Cards) _cards.Controls.Add(MakeCard(card));
        _cards.ResumeLayout();
    }

    private void MarkPeriod()
    {
        for (int i = 0; i < _periodButtons.Count; i++)
        {
            bool on = i == (int)Period;
            _periodButtons[i].BackColor = on ? UiTheme.AccentTint : Color.White;
            _periodButtons[i].Font = new Font(UiHelpers.ToolbarButtonFont, on ? FontStyle.Bold : FontStyle.Regular);
        }
    }

    private Control MakeCard(Card card)
    {
        bool store = card.Partner.Kind == PartnerKind.Store;
        var panel = new Panel
        {
            Size = new Size(220, 112), Margin = new Padding(6), BackColor = Color.White, Cursor = Cursors.Hand,
            BorderStyle = BorderStyle.FixedSingle, Tag = card,
        };
        var dim = card.Amount == 0 || !card.Partner.IsActive;
        var lines = new (string Text, Font Font, Color Color)[]
        {
            (card.Partner.Name + (card.Partner.IsActive ? "" : " (무효)"), UiHelpers.HeaderFont, dim ? UiTheme.TextMuted : UiTheme.TextStrong),
            (card.Amount != 0 ? UiHelpers.Money(card.Amount) + "원" : "거래 없음", new Font("맑은 고딕", 13f, FontStyle.Bold), dim ? UiTheme.TextFaint : UiHelpers.KindColor(store)),
            ($"{PeriodLabels[(int)Period]} {(store ? "매출" : "매입")} {card.Count}건" + (card.LastDate > DateTime.MinValue ? $" · 최근 {card.LastDate:M'/'d}" : ""), UiHelpers.MenuFont, UiTheme.TextSecondary),
            (card.Balance == 0 ? "" : (store ? "미수 " : "미지급 ") + UiHelpers.Money(card.Balance) + "원", UiHelpers.MenuFont, card.Balance > 0 ? UiTheme.DangerDark : UiTheme.Success),
        };
        int y = 6;
        foreach (var (text, font, color) in lines)
        {
            var label = new StandardIconLabel { Text = text, Font = font, ForeColor = color, Location = new Point(8, y), AutoSize = true, Cursor = Cursors.Hand };
            label.DoubleClick += (_, _) => CardOpened?.Invoke(card.Partner);
            panel.Controls.Add(label);
            y += font.Height + 4;
        }
        panel.DoubleClick += (_, _) => CardOpened?.Invoke(card.Partner);
        return panel;
    }
}
