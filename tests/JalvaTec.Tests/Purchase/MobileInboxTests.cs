/*
 * Checks two purchase-inbox views against a SystemTestDb made per test and disposed with the
 * class. The first is the arrival lines MobileInbox.ArrivalMessages builds for each route a scan
 * came by. The second is the MobileLinksForm window, which hands page keys to a callback rather
 * than opening them.
 */
namespace JalvaTec.Tests;

/// <summary>매입 수신함의 도착 알림과 모바일 접속 주소 창.</summary>
public class MobileInboxTests : IDisposable
{
    private readonly SystemTestDb _t = new();

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Builds an inbox item with status 대기 and kind purchase, so only id, sender, file and source
    /// vary.
    /// </summary>
    private static TelegramInboxItem Item(long id, string sender, string file, string source = "") =>
        new(id, DateTime.Now, sender, file, "대기", "", "", "purchase", source);

    [Fact]
    public void ArrivalNoticeCountsDistinctFilesPerRoute()
    {
        // On the messenger route, a.jpg and A.JPG from one sender count as one photo and b.txt
        // counts as one text. The PhoneSender item and the SourceHht item each give their own
        // line, and the lines are expected in phone, messenger, PDA order.
        var messages = MobileInbox.ArrivalMessages(
        [
            Item(1, "홍길동", "a.jpg"), Item(2, "홍길동", "A.JPG"), Item(3, "홍길동", "b.txt"),
            Item(4, MobileInbox.PhoneSender, "c.jpg"),
            Item(5, "창고 PDA", "", MobileInbox.SourceHht),
        ]);
        Assert.Equal(["📱 폰에서 사진 1장이 도착했습니다", "✈ 텔레그램에서 사진 1장·글 1건이 도착했습니다", "📟 PDA 매입 1건이 도착했습니다"], messages);
    }

    [Fact]
    public void LinksWindowShowsTheStoresOrderLinkAndOpensItsSetupPage()
    {
        _t.Db.SaveSetting(PoMobile.EnabledSetting, "1");
        _t.Db.SaveSetting("po.mobile.link", "https://slipbook.example/o/m/#store1");
        Assert.Equal("https://slipbook.example/o/m/#store1", MobileLinksForm.Cards(_t.Db)[0].RealUrl);
        var opened = new List<string>();
        using var form = new MobileLinksForm(_t.Db, opened.Add);
        form.Show();
        // A card's QR shows only once its button is picked.
        Find(form, "📝 매입 발주")!.PerformClick();
        // The callback only collects the page key, so the assertion sees which setup page would be
        // opened.
        Find(form, "설정하러 가기")!.PerformClick();
        Assert.Equal(["po_board"], opened);

        static Button? Find(Control root, string text) => root.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text)
            ?? root.Controls.Cast<Control>().Select(c => Find(c, text)).FirstOrDefault(b => b != null);
    }
}
