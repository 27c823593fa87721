/*
 * Starts a local Telegram bot server through run.sh and adds its CA to the user's Mono trust list.
 * It then routes https through that server with https_proxy. With this in place it checks that
 * TelegramService files photos and image documents from the saved chat into the purchase inbox and
 * replies to them. Messages are injected through the server's /_test/send endpoint, and replies
 * are read back per chat from /_test/sent. The finally block undoes each process-wide change: the
 * service, the proxy variables, the trusted certificate file and the server process whose id
 * run.sh printed first.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalvaTec.Tests;

public class TelegramServiceTests
{
    private static readonly HttpClient Direct = new();

    [Fact]
    public void APhotoAndAnImageDocumentSentToTheBotReachTheInboxAndAreAnswered()
    {
        using var t = new SystemTestDb();
        const string token = "123456789:AAEtesttokentesttoken";
        var port = LicenseTests.FreePort();
        // run.sh returns once the server is ready. Its first printed line is the process id killed
        // in finally.
        var lines = CentralStandIn.RunScript("stubs/telegram/run.sh", $"\"{t.Dir}/tg\" {port} {token}");
        // run.sh이 알려 준 대로: 대역의 CA를 Mono 신뢰 목록에 두고, https를 대역(프록시)으로 돌린다.
        var trusted = CentralStandIn.Trust(Path.Combine(t.Dir, "tg", "ca.pem"));
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        try
        {
            t.Db.SaveSetting("telegram.enabled", "1");
            t.Db.SaveSetting("telegram.bot_token", token);
            t.Db.SaveSetting("telegram.chat_id", "555");
            TelegramService.StartIfEnabled(t.Db);
            // A different token must come back as (false, "Unauthorized"). The real token's GetMe
            // is expected to store the bot's username setting.
            Assert.Equal((false, "Unauthorized"), TelegramService.GetMeAsync("123456789:AAEwrongtokenwrongtoken").Result);
            Assert.True(TelegramService.GetMeAsync(token).Result.ok);
            Assert.Equal("barojangbu_test_bot", t.Db.GetSetting(TelegramService.BotUsernameKey, ""));

            // Image(8, Jpeg) sends an 8×8 JPEG as base64.
            Post(port, new { chat_id = 555, from = "kim", photo = Image(8, ImageFormat.Jpeg), caption = "영수증" });
            // 저장한 채팅이 아닌 곳에서 온 사진·글은 받지 않는다.
            Post(port, new { chat_id = 777, from = "lee", photo = Image(7, ImageFormat.Jpeg) });
            Post(port, new { chat_id = 777, from = "lee", text = "양파 3망" });
            // The update_id of the last message is the value the loop below waits for.
            var last = Post(port, new { chat_id = 555, from = "kim", document = Image(9, ImageFormat.Png), file_name = "scan.png", mime_type = "image/png" });
            // The service records telegram.update_offset as it works through updates. Once it
            // reaches the last id (waiting at most 15 seconds), all four messages have been
            // handled.
            var until = DateTime.Now.AddSeconds(15);
            while (t.Db.GetSetting("telegram.update_offset", "0") != last && DateTime.Now < until) Thread.Sleep(100);

            var items = t.Db.GetTelegramInboxItems(DateTime.Today, DateTime.Today);
            // Only the two items from chat 555 are filed. Chat 777 gets no inbox row and, as
            // checked below, no reply.
            Assert.Equal(2, items.Count);
            Assert.All(items, x => Assert.Equal(("대기", "kim (@kim)", "purchase"), (x.Status, x.Sender, x.Mode)));
            Assert.Contains(items, x => x.FileName.EndsWith(".png"));
            using var sent = JsonDocument.Parse(Direct.GetStringAsync($"http://127.0.0.1:{port}/_test/sent?chat_id=555").Result);
            Assert.Equal(2, sent.RootElement.GetArrayLength());
            Assert.Equal("[]", Direct.GetStringAsync($"http://127.0.0.1:{port}/_test/sent?chat_id=777").Result.Trim());
            Assert.All(sent.RootElement.EnumerateArray(), m => Assert.Contains("매입 접수 완료", m.GetProperty("text").GetString()));
            // The inbox page built on the same ledger must show both rows.
            using var page = new TelegramInboxPage(t.Db, _ => { }, () => { });
            Assert.Equal(2, page.RowCountForTest);
        }
        finally
        {
            TelegramService.Stop();
            Environment.SetEnvironmentVariable("https_proxy", null);
            Environment.SetEnvironmentVariable("no_proxy", null);
            File.Delete(trusted);
            try { Process.GetProcessById(int.Parse(lines[0])).Kill(); } catch (ArgumentException) { }
        }
    }

    /// <summary>폰에서 봇에게 보낸 것처럼 대역에 메시지를 넣는다. 돌려받는 값은 그 update_id.</summary>
    private static string Post(int port, object message)
    {
        using var content = new StringContent(JsonSerializer.Serialize(message), Encoding.UTF8, "application/json");
        using var resp = Direct.PostAsync($"http://127.0.0.1:{port}/_test/send", content).Result;
        using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result);
        return doc.RootElement.GetProperty("update_id").GetInt64().ToString();
    }

    private static string Image(int size, ImageFormat format)
    {
        using var bmp = new Bitmap(size, size);
        using var ms = new MemoryStream();
        bmp.Save(ms, format);
        return Convert.ToBase64String(ms.ToArray());
    }
}
