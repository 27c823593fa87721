namespace JalvaTec.Tests;

public class TelegramInboxPageTests
{
    [Fact]
    public void PendingPhotoOpensThePurchaseEntryAndDoneItemsMoveToTheDoneView()
    {
        using var t = new SystemTestDb();
        t.Db.SaveTelegramInboxItem(new TelegramInboxItem(0, DateTime.Now, "사장님 폰", "a.jpg", "대기", "가나상회 / 3품목", "폰 03-14 09:30"));
        t.Db.SaveTelegramInboxItem(new TelegramInboxItem(0, DateTime.Now.AddMinutes(-5), "사장님 폰", "b.jpg", "처리완료", "다라마트 / 1품목", ""));
        var opened = new List<string>();
        var changed = 0;
        using var page = new TelegramInboxPage(t.Db, opened.Add, () => changed++);

        Assert.Equal(1, page.RowCountForTest);
        Assert.Equal("가나상회", page.PartnerAtForTest(0));
        Assert.Equal("매입 입력 ▶", page.PrimaryTextForTest);
        page.SelectRowForTest(0);
        page.OpenProcessorForTest();
        Assert.Equal(new[] { "auto_purchase" }, opened);

        page.SetStatusForTest("처리완료");
        Assert.Equal(1, changed);
        Assert.Equal(0, page.RowCountForTest);
        page.ViewBarForTest.Pick(InboxView.Done);
        Assert.Equal(2, page.RowCountForTest);
    }
}
