// 받은 매입(모바일 받은함)과 받은 주문(주문 받은함)을 오가는 화면 맨 위의 가로 바.
using System.Drawing;

namespace JalvaTec;

internal sealed class InboxSwitchBar : FlowLayoutPanel
{
    private readonly Button _purchase;
    private readonly Button _orders;

    /// <summary>purchase: 지금 화면이 받은 매입이면 true, 받은 주문이면 false. 다른 쪽을 누르면 openPage.</summary>
    public InboxSwitchBar(bool purchase, Action<string>? openPage)
    {
        AutoSize = true;
        WrapContents = false;
        Dock = DockStyle.Top;
        Margin = new Padding(0, 0, 0, 6);
        _purchase = Tab("📥 받은 매입", purchase, () => openPage?.Invoke("telegram_inbox"));
        _orders = Tab("📦 받은 주문", !purchase, () => openPage?.Invoke("order_inbox"));
        Controls.Add(_purchase);
        Controls.Add(_orders);
        SetCounts(0, 0);
    }

    private static Button Tab(string text, bool current, Action open)
    {
        var b = UiHelpers.OutlineButton(text);
        b.AutoSize = false;
        b.Size = new Size(150, 30);
        b.Margin = new Padding(0, 0, 8, 0);
        b.Tag = text;
        if (current)
        {
            b.BackColor = UiTheme.AccentSoft;
            b.ForeColor = UiTheme.AccentDark;
            b.Font = new Font(b.Font, FontStyle.Bold);
        }
        else
        {
            b.Cursor = Cursors.Hand;
            b.Click += (_, _) => open();
        }
        return b;
    }

    /// <summary>두 쪽의 기다리는 건수를 단추에 적는다(0이면 숫자 없음).</summary>
    public void SetCounts(int purchasePending, int ordersPending)
    {
        _purchase.Text = (string)_purchase.Tag + (purchasePending > 0 ? $"  {purchasePending}" : "");
        _orders.Text = (string)_orders.Tag + (ordersPending > 0 ? $"  {ordersPending}" : "");
    }

    /// <summary>아직 매입으로 넣지 않은 모바일 받은함 건수(툴바 배지와 같은 값).</summary>
    internal static int PurchasePending(AppDb db) => db.GetTelegramInboxPendingPurchase(DateTime.Today).Count;

    /// <summary>아직 매출로 넣지 않은 주문 거래처 수(본 것 포함 — 주문 받은함의 대기 탭과 같은 값).</summary>
    internal static int OrdersPending(AppDb db)
    {
        var (visible, hidden, _, _) = OrderInbox.CountPending(db);
        return visible + hidden;
    }

    internal string OrdersTextForTest => _orders.Text;
}
