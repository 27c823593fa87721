using System.Diagnostics;

namespace JalvaTec.Tests;

/// <summary>카드 결제 메일: IMAP 메일함(stubs/imap의 dovecot)에서 모아 카드지출 줄에 짝짓기, 취소 메일, 짝이 갈리는 경우.</summary>
[Collection("tax_money")]
public class CardMailTests
{
    private static readonly DateTime Today = DateTime.Today;

    private static string Mail(string subject, string body) =>
        $"From: KG이니시스 <noreply@inicis.com>\r\nTo: shop@example.kr\r\nSubject: =?UTF-8?B?{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(subject))}?=\r\n"
        + "Date: " + DateTimeOffset.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + $" +0000\r\nMessage-ID: <{Guid.NewGuid():N}@inicis.com>\r\n"
        + "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"
        + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(body), Base64FormattingOptions.InsertLineBreaks) + "\r\n";

    private static string Receipt(decimal amount, string approval) =>
        $"결제금액: {amount:#,0}원\n승인번호: {approval}\n카드종류: 신한카드 1234-****-****-5678\n상점명: 문구나라\n상품명: 볼펜 세트\n결제일시: {Today:yyyy-MM-dd} 10:20";

    [Fact]
    public void MailsFetchedOverImapAreSavedArchivedAndMatchedToTheirCardLine()
    {
        using var t = new SystemTestDb();
        var dir = Path.Combine(t.Dir, "imap");
        var maildir = Path.Combine(dir, "home", "tester", "Maildir");
        foreach (var sub in new[] { "cur", "new", "tmp" }) Directory.CreateDirectory(Path.Combine(maildir, sub));
        File.WriteAllText(Path.Combine(maildir, "new", "1.host"), Mail("[KG이니시스] 결제 승인 안내", Receipt(11000m, "12345678")));
        File.WriteAllText(Path.Combine(maildir, "new", "2.host"), Mail("회원 혜택 소식", "이번 달 혜택"));
        var port = LicenseTests.FreePort();
        var pid = int.Parse(CentralStandIn.RunScript("stubs/imap/run.sh", $"\"{dir}\" {port} tester s3cret")[0]);
        var trusted = CentralStandIn.Trust(Path.Combine(dir, "cert.pem"));
        try
        {
            var line = t.Db.SaveMoneyRecord(new MoneyRecord(0, "카드지출", Today, "소모품", "문구나라", 11000, "신한카드 *5678", ""));
            var acc = new CardMailAccount(CardMailAccount.Custom, "tester", "s3 cret") { CustomHost = "127.0.0.1", Port = port };
            var bad = CardMailFetcher.Test(acc with { AppPassword = "wrong" });
            Assert.False(bad.ok);
            Assert.True(bad.message.Contains("앱 비밀번호"), bad.message);

            var (saved, matched, rep) = CardMailMatcher.Run(t.Db, acc, Today.AddDays(-1), Today, true);
            Assert.Equal("", rep.Error);
            Assert.Equal((2, 1, 1, 1), (rep.Scanned, rep.PgMails, saved, matched));
            var rc = t.Db.GetCardMailReceipts(Today.AddDays(-1), Today.AddDays(1)).Single();
            Assert.Equal((line, "문구나라", "12345678"), (rc.MoneyRecordId, rc.Vendor, rc.ApprovalNo));
            Assert.Single(Directory.GetFiles(CardMailArchive.ReceiptsRoot(t.Db), "*", SearchOption.AllDirectories));
            // 추가 모으기는 지난번 읽은 자리 뒤의 새 메일만 본다(마지막 메일도 다시 보지 않는다).
            Assert.Equal(0, CardMailFetcher.Fetch(t.Db, acc, Today.AddDays(-1), Today, true).Scanned);
            Assert.Equal(2, CardMailFetcher.Fetch(t.Db, acc, Today.AddDays(-1), Today, false).Scanned);
        }
        finally
        {
            File.Delete(trusted);
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }
    }

    [Fact]
    public void ACancelledPaymentOrAnotherCardIsNotMatched()
    {
        var pay = CardMailParser.Parse("KG이니시스", "결제 승인", "", Receipt(11000m, "12345678"))!;
        var cancel = CardMailParser.Parse("KG이니시스", "결제 취소 안내", "", Receipt(11000m, "12345678"))!;
        Assert.Equal((11000m, -11000m), (pay.Amount, cancel.Amount));
        Assert.Equal("신한", CardMailMatcher.IssuerOf(pay.Card));
        var same = new MoneyRecord(1, "카드지출", Today, "", "문구나라", 11000, "신한카드 *5678", "");
        Assert.True(CardMailMatcher.Fits(pay, same));
        Assert.False(CardMailMatcher.Fits(pay, same with { PaymentMethod = "신한카드 *1111" }));
        Assert.False(CardMailMatcher.Fits(pay, same with { PaymentMethod = "국민카드" }));
        Assert.False(CardMailMatcher.Fits(pay, same with { Memo = "승인 99999999" }));
        Assert.False(CardMailMatcher.Fits(pay, same with { Date = Today.AddDays(3) }));
        Assert.True(CardMailMatcher.IsCancelled(pay, CardMailMatcher.CancelledKeys([pay, cancel])));
    }
}
