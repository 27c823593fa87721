/*
 * Runs a Telegram bot receiver. A background thread long-polls getUpdates with the bot token from
 * settings and routes each update either to message handling or to inline-button handling. Photos
 * and image documents are checked against earlier ones by Telegram's file_unique_id and by a
 * SHA-256 of the bytes, archived, queued in the inbox and auto-scan tables, then scanned and
 * answered in the chat. Plain text goes to order intake, while slash commands and buttons switch a
 * per-chat purchase/sale mode or send status, help and prompt texts. StartIfEnabled, Stop and
 * IsRunning share the static cancellation source, thread and captured AppDb, and the last handled
 * update id is kept in settings so polling resumes after it.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 텔레그램 봇 수신 — 폰에서 영수증 사진을 찍어 보내면 바로 장부에 접수.
/// BotFather가 준 봇 토큰으로 getUpdates를 장기 폴링하다가, 사진이 오면
/// 매입/매출 자동폴더와 같은 보관·스캔 흐름(ReceiptArchiveService + GeminiScanService)으로 넘깁니다.
/// 봇 토큰과 채팅 ID는 환경설정에 저장됩니다.
/// </summary>
internal static class TelegramService
{
    /// <summary>
    /// One client serves every request in this class, including the setup calls, so the 70-second
    /// limit also bounds GetMeAsync, FindChatIdAsync, sends and file downloads.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        // 폴링 요청(timeout=50초보다 크게).
        Timeout = TimeSpan.FromSeconds(70),
    };

    /// <summary>
    /// A non-null, uncancelled source means the receiver is running. Stop cancels it and clears the
    /// field, and the next start creates a fresh source and thread.
    /// </summary>
    private static CancellationTokenSource? _cts;
    private static Thread? _thread;
    /// <summary>
    /// Captured by StartIfEnabled and read once by PollLoop. GetMeAsync saves the bot username
    /// through it only after a start has set it; before that the save is skipped.
    /// </summary>
    private static AppDb? _db;

    /// <summary>연결 확인(getMe)에서 찾은 봇 아이디(@...) 보관 키.</summary>
    public const string BotUsernameKey = "telegram.bot_username";

    /// <summary>수신이 걸려 있고 아직 깨지지 않았으면 참.</summary>
    public static bool IsRunning => _cts is { IsCancellationRequested: false };

    /// <summary>수신 설정을 켜 두었으면 시작(이미 돌고 있으면 무시). 시작 시점 DB를 고정해 씁니다.</summary>
    public static void StartIfEnabled(AppDb db)
    {
        // Prevents a second loop while the current source is still uncancelled.
        if (IsRunning) return;
        // The receiver is enabled only when the setting is exactly "1". Any other value, including
        // an empty one, leaves it off.
        if (db.GetSetting("telegram.enabled", "") != "1") return;
        if (string.IsNullOrWhiteSpace(db.GetSetting("telegram.bot_token", ""))) return;

        _db = db;
        // The thread gets the token of this local source, so it keeps watching its own source even
        // after _cts is replaced or cleared.
        var cts = new CancellationTokenSource();
        _cts = cts;
        var token = cts.Token;
        // A background thread does not keep the process alive when the application exits.
        _thread = new Thread(() => PollLoop(token)) { IsBackground = true, Name = "BaroTelegramPoll" };
        _thread.Start();
    }

    /// <summary>수신 중지.</summary>
    public static void Stop()
    {
        // Cancel wakes any Task.Delay or HTTP call that was given this token, and the loop then
        // ends. Calling Stop with nothing running does nothing.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _cts = null;
    }

    /// <summary>연결 확인(getMe) — 성공하면 봇 이름, 실패하면 사유.</summary>
    public static async Task<(bool ok, string message)> GetMeAsync(string token)
    {
        token = token.Trim();
        // This is only a rough shape check: the token needs a colon and at least 20 characters.
        // For example "1:abc" is refused before any request is made.
        if (!token.Contains(':') || token.Length < 20)
            return (false, "봇 토큰 형식이 올바르지 않습니다. (BotFather가 준 '123456789:AAE...' 형태의 긴 문자열)");
        try
        {
            // The token is part of the URL path, which is how the Bot API expects it.
            using var resp = await Http.GetAsync($"https://api.telegram.org/bot{token}/getMe");
            // A body that is not JSON makes Parse throw. The catch below turns that into an error
            // message.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Success needs both a 2xx status and a "result" object. Any other outcome falls
            // through to the description or status-code message.
            if (resp.IsSuccessStatusCode && doc.RootElement.TryGetProperty("result", out var result))
            {
                var firstName = result.TryGetProperty("first_name", out var fn) ? fn.GetString() ?? "" : "";
                var username = result.TryGetProperty("username", out var un) ? un.GetString() ?? "" : "";
                // 찾은 봇 아이디를 보관해 둡니다.
                if (username.Length > 0) _db?.SaveSetting(BotUsernameKey, username);
                // Shows "Name (@username)" when a username exists; otherwise only the first name.
                return (true, username.Length == 0 ? firstName : $"{firstName} (@{username})");
            }
            // Bot API error bodies carry a "description". When it is missing, the HTTP status code
            // is shown instead.
            var desc = doc.RootElement.TryGetProperty("description", out var d) ? d.GetString() : null;
            return (false, desc ?? $"연결 실패 ({(int)resp.StatusCode})");
        }
        catch (Exception ex)
        {
            return (false, "연결 중 오류: " + ex.Message);
        }
    }

    /// <summary>
    /// 채팅 ID를 자동으로 가져옴 — 폰에서 봇에게 메시지를 한 번 보낸 뒤 누르면 됩니다.
    /// (getUpdates를 한 번 칩니다. 수신이 돌고 있으면 충돌하니 못 하게 막습니다.)
    /// </summary>
    public static async Task<(bool ok, string message)> FindChatIdAsync(string token)
    {
        token = token.Trim();
        if (token.Length == 0) return (false, "봇 토큰을 먼저 입력하세요.");
        // Telegram refuses a second getUpdates caller while the long poll is active, so this check
        // runs before any request.
        if (IsRunning)
            return (false, "수신이 실행 중일 때는 가져올 수 없습니다.\n[⏹ 수신 중지] 후 다시 시도하거나, 봇에게 /start 를 보내 답장에 찍힌 채팅 ID를 직접 입력하세요.");
        try
        {
            // timeout=0 returns at once. No offset is sent, so pending updates are read without
            // being confirmed and stay available to the poller.
            using var resp = await Http.GetAsync($"https://api.telegram.org/bot{token}/getUpdates?timeout=0");
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Errors are reported when the status is not 2xx or when "result" is missing or is not
            // an array.
            if (!resp.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("result", out var results) || results.ValueKind != JsonValueKind.Array)
            {
                var desc = doc.RootElement.TryGetProperty("description", out var d) ? d.GetString() : null;
                return (false, desc ?? $"조회 실패 ({(int)resp.StatusCode})");
            }
            // 가장 최근 메시지·콜백의 채팅 ID를 씀(여러 명이 보냈어도 마지막 사람). 받은 메시지가 없으면 콜백(누른 단추) 발신자라도 챙김.
            foreach (var update in results.EnumerateArray().Reverse())
            {
                // For each update, "message" is tried first and then "callback_query".
                foreach (var key in new[] { "message", "callback_query" })
                {
                    if (!update.TryGetProperty(key, out var wrapper)) continue;
                    // A button press has no chat of its own, so the chat comes from the message
                    // the button was attached to. If that message is missing, the wrapper has no
                    // chat and the key is skipped.
                    var msg = key == "callback_query" && wrapper.TryGetProperty("message", out var inner) ? inner : wrapper;
                    // Because the array is walked in reverse, the first chat found belongs to the
                    // newest update that has one.
                    if (msg.TryGetProperty("chat", out var chat) && chat.TryGetProperty("id", out var id))
                        return (true, id.GetInt64().ToString());
                }
            }
            return (false, "최근 받은 메시지가 없습니다.\n폰에서 봇을 찾아 /start 를 보낸 뒤 다시 누르세요.");
        }
        catch (Exception ex)
        {
            return (false, "조회 중 오류: " + ex.Message);
        }
    }

    /// <summary>테스트 메시지 — 받는 사람에게.</summary>
    public static async Task<(bool ok, string message)> SendMessageAsync(AppDb db, string text)
    {
        // This reads the saved settings, not values still being edited, so both must be stored
        // first.
        var token = db.GetSetting("telegram.bot_token", "").Trim();
        var chatId = db.GetSetting("telegram.chat_id", "").Trim();
        if (token.Length == 0 || chatId.Length == 0)
            return (false, "텔레그램 봇 토큰과 채팅 ID를 환경설정 > 텔레그램 봇 탭에서 먼저 저장하세요.");
        try
        {
            var url = $"https://api.telegram.org/bot{token}/sendMessage";
            // With parse_mode HTML, the text may contain HTML tags. The chat id is sent as the
            // stored string.
            var payload = new { chat_id = chatId, text, parse_mode = "HTML" };
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content);
            var respText = await resp.Content.ReadAsStringAsync();
            // On failure the raw response body is returned, which usually includes Telegram's
            // description.
            return resp.IsSuccessStatusCode ? (true, "텔레그램으로 보냈습니다.") : (false, $"전송 실패 ({(int)resp.StatusCode}): {respText}");
        }
        catch (Exception ex)
        {
            return (false, "전송 중 오류: " + ex.Message);
        }
    }

    // ------------------------------------------------------------- 수신

    private static void PollLoop(CancellationToken token)
    {
        // The database is read once. If no start has captured it, the thread ends immediately.
        var db = _db;
        if (db == null) return;
        // Each pass is one long poll of up to 50 seconds. Cancellation is checked between passes.
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Blocking here is acceptable because the loop runs on its own dedicated thread,
                // not the UI thread.
                PollOnce(db, token).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // 네트워크 끊김 등 — 잠시 쉬었다가 다시 붙음.
                try { Task.Delay(5000, token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// Performs one getUpdates round and handles every update in the returned batch in order.
    /// </summary>
    private static async Task PollOnce(AppDb db, CancellationToken token)
    {
        // The token is read again on every round, so a changed token takes effect on the next poll
        // without a restart.
        var botToken = db.GetSetting("telegram.bot_token", "").Trim();
        // With no token saved, the loop idles in 3-second steps until one appears.
        if (botToken.Length == 0)
        {
            await Task.Delay(3000, token);
            return;
        }
        // A missing or unparsable offset leaves 0, so the first request asks for offset=1. For
        // example, a stored value of 1042 requests 1043, which confirms every update up to 1042.
        long.TryParse(db.GetSetting("telegram.update_offset", "0"), out var offset);
        // offset+1부터 받아 이미 처리한 메시지는 텔레그램 쪽에서도 지웁니다.
        var url = $"https://api.telegram.org/bot{botToken}/getUpdates?timeout=50&offset={offset + 1}";
        // Cancelling the token aborts the pending long poll. The exception reaches PollLoop, whose
        // delay with the same token then ends the loop.
        using var resp = await Http.GetAsync(url, token);
        var body = await resp.Content.ReadAsStringAsync(token);
        // On a non-2xx status, such as a rejected token or a conflicting poller, the loop waits 5
        // seconds before the next attempt.
        if (!resp.IsSuccessStatusCode)
        {
            await Task.Delay(5000, token);
            return;
        }
        using var doc = JsonDocument.Parse(body);
        // A body without a result array ends the round with no delay, and the loop polls again at
        // once.
        if (!doc.RootElement.TryGetProperty("result", out var results) || results.ValueKind != JsonValueKind.Array) return;

        // Starting from the stored offset means an empty batch writes nothing back.
        long maxUpdateId = offset;
        foreach (var update in results.EnumerateArray())
        {
            // The id is taken before handling, so an update whose handler swallows an error still
            // moves the offset past it.
            if (update.TryGetProperty("update_id", out var uid)) maxUpdateId = Math.Max(maxUpdateId, uid.GetInt64());
            try
            {
                if (update.TryGetProperty("message", out var message))
                    await HandleMessage(db, botToken, message, token);
                else if (update.TryGetProperty("callback_query", out var callback))
                    await HandleCallback(db, botToken, callback, token);
            }
            // A failed update is skipped, so it cannot stall the bot; a network failure goes on to
            // PollLoop, which fetches it again after the updates already handled.
            catch (Exception ex) when (!token.IsCancellationRequested && ex is not (HttpRequestException or OperationCanceledException)) { }
            // The offset is saved after each update rather than at the end of the batch. For
            // example, with updates 10, 11 and 12, if 11 throws HttpRequestException then only 10
            // is saved, and the next poll asks for 11 and fetches 11 and 12 again.
            if (maxUpdateId != offset) db.SaveSetting("telegram.update_offset", maxUpdateId.ToString());
        }
    }

    // ------------------------------------------------------------- 매입/매출 모드 + 대화형 메뉴

    private static string GetMode(AppDb db, long chatId)
    {
        // Mode is stored per chat under a key that includes the chat id. Any value other than
        // "sale", including the default, counts as purchase.
        var val = db.GetSetting($"telegram.mode.{chatId}", "purchase");
        return val == "sale" ? "sale" : "purchase";
    }

    private static void SetMode(AppDb db, long chatId, string mode)
    {
        // The value is stored as given. The callers in this class pass only "purchase" or "sale".
        db.SaveSetting($"telegram.mode.{chatId}", mode);
    }

    /// <summary>
    /// Labels and emoji follow the same rule: anything that is not "sale" is shown as purchase.
    /// </summary>
    private static string ModeLabel(string mode) => mode == "sale" ? "매출" : "매입";
    private static string ModeEmoji(string mode) => mode == "sale" ? "📤" : "📥";

    /// <summary>인라인 키보드 — 매입/매출 전환 + 오늘 현황 + 도움말.</summary>
    private static object MainKeyboard(AppDb db, long chatId)
    {
        // The button for the current mode gets a check mark and "noop" data. HandleCallback
        // answers "noop" through its default branch with a notice instead of switching.
        var mode = GetMode(db, chatId);
        return new
        {
            inline_keyboard = new[]
            {
                new[] {
                    new { text = "📥 매입" + (mode == "purchase" ? " ✓" : ""), callback_data = mode == "purchase" ? "noop" : "mode_purchase" },
                    new { text = "📤 매출" + (mode == "sale" ? " ✓" : ""), callback_data = mode == "sale" ? "noop" : "mode_sale" },
                },
                new[] {
                    new { text = "📊 오늘 현황", callback_data = "status" },
                    new { text = "❓ 도움말", callback_data = "help" },
                },
                new[]
                {
                    new { text = "🤖 AI에게 시킬 문장", callback_data = "prompts" },
                },
            },
        };
    }

    /// <summary>sendMessage 래퍼 — 키보드가 있으면 붙여 보내고, 실패는 무시합니다.</summary>
    private static async Task Send(string botToken, long chatId, string text, object? replyMarkup = null, CancellationToken token = default)
    {
        // Every error is swallowed, including cancellation, so a failed reply never aborts the
        // handling of an update.
        try
        {
            var url = $"https://api.telegram.org/bot{botToken}/sendMessage";
            // A dictionary is used so that reply_markup is left out completely when there is no
            // keyboard, rather than sent as null. No parse_mode is set, so the text goes out as
            // plain text.
            var payload = new Dictionary<string, object?>
            {
                ["chat_id"] = chatId,
                ["text"] = text,
            };
            if (replyMarkup != null) payload["reply_markup"] = replyMarkup;
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The response is disposed without being checked.
            using var resp = await Http.PostAsync(url, content, token);
        }
        catch (Exception) { }
    }

    /// <summary>callback_query 응답 — 버튼 로딩 해제.</summary>
    private static async Task AnswerCallback(string botToken, string callbackId, string text, CancellationToken token)
    {
        // Answering a callback stops the button's loading state. A non-empty text is shown to the
        // user as a short notice, while an empty one only clears the state.
        try
        {
            var url = $"https://api.telegram.org/bot{botToken}/answerCallbackQuery";
            var payload = new { callback_query_id = callbackId, text };
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(url, content, token);
        }
        catch (Exception) { }
    }

    /// <summary>인라인 버튼(콜백 쿼리) 처리 — 모드 전환·메뉴.</summary>
    private static async Task HandleCallback(AppDb db, string botToken, JsonElement callback, CancellationToken token)
    {
        // A missing id or data becomes an empty string. Empty data falls to the default branch.
        var callbackId = callback.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
        var data = callback.TryGetProperty("data", out var d) ? d.GetString() ?? "" : "";

        long chatId = 0;
        // The chat comes from the message the button sits on. A callback without that message
        // keeps chat id 0 and is ignored below.
        if (callback.TryGetProperty("message", out var cMsg) && cMsg.TryGetProperty("chat", out var cChat) && cChat.TryGetProperty("id", out var cId))
            chatId = cId.GetInt64();
        // Button presses from chats other than the saved one are dropped without any answer.
        if (chatId == 0 || !IsOwnChat(db, chatId)) return;

        switch (data)
        {
            case "mode_purchase":
                // The mode is saved before the keyboard is built, so the reply's keyboard already
                // shows the check on the new mode.
                SetMode(db, chatId, "purchase");
                await AnswerCallback(botToken, callbackId, "📥 매입 모드로 전환!", token);
                await Send(botToken, chatId, $"📥 매입 모드로 전환되었습니다.\n영수증 사진을 보내면 매입으로 접수됩니다.\n(사무실 PC 매입입력(자동)에서 확정)", MainKeyboard(db, chatId), token);
                break;

            case "mode_sale":
                SetMode(db, chatId, "sale");
                await AnswerCallback(botToken, callbackId, "📤 매출 모드로 전환!", token);
                await Send(botToken, chatId, $"📤 매출 모드로 전환되었습니다.\n주문서/영수증 사진을 보내면 매출로 접수됩니다.\n(사무실 PC 매출입력(자동)에서 확정)", MainKeyboard(db, chatId), token);
                break;

            case "status":
                await AnswerCallback(botToken, callbackId, "", token);
                await Send(botToken, chatId, TodayStatusText(db), MainKeyboard(db, chatId), token);
                break;

            case "help":
                await AnswerCallback(botToken, callbackId, "", token);
                await Send(botToken, chatId, HelpText(db, chatId), MainKeyboard(db, chatId), token);
                break;

            case "prompts":
                await AnswerCallback(botToken, callbackId, "", token);
                await Send(botToken, chatId, PromptListText(), PromptKeyboard(), token);
                break;

            default:
                // 문장 고르기(prompt_N) — 버튼 로딩을 풀고 어느 문장인지 보냅니다.
                if (data.StartsWith("prompt_", StringComparison.Ordinal))
                {
                    await AnswerCallback(botToken, callbackId, "", token);
                    // A bad index such as "prompt_x" parses to -1, and PromptText then returns its
                    // "not found" text. This reply is sent without a keyboard.
                    await Send(botToken, chatId, PromptText(ParsePromptIndex(data)), null, token);
                    break;
                }
                // This branch covers "noop" and any unrecognized data.
                await AnswerCallback(botToken, callbackId, "현재 선택된 모드입니다", token);
                break;
        }
    }

    // ----------------------------------------------------------- AI 문장 라이브러리 (/prompt)

    /// <summary>/prompt — 고를 수 있는 문장 목록을 보냅니다.</summary>
    internal static string PromptListText() =>
        "🤖 AI에게 시킬 문장\n\n" +
        "아래에서 상황을 선택하면 문장을 보내 드립니다.\n" +
        "그 문장을 꾹 눌러 복사한 뒤, AI 앱(제미나이·챗지피티 등)에 영수증 사진과 함께 붙여넣으세요.\n" +
        "AI가 준 목록은 여기(이 대화)에 그대로 붙여넣으면 사무실 PC로 들어갑니다.\n\n" +
        "📱 폰에서 보기: https://ledger.example/ai/";

    /// <summary>/prompt 선택 버튼 — 문장 하나에 버튼 하나.</summary>
    internal static object PromptKeyboard() => new
    {
        inline_keyboard = AiPromptLibrary.All
            .Select((p, i) => new object[] { new { text = p.Title, callback_data = $"prompt_{i}" } })
            .ToArray(),
    };

    /// <summary>"prompt_3" → 3. 형식이 어긋나면 -1.</summary>
    internal static int ParsePromptIndex(string data)
    {
        // Callers pass only data that begins with "prompt_", since a shorter string would make
        // Substring throw. "prompt_12" gives 12, and "prompt_" gives -1.
        return int.TryParse(data.Substring("prompt_".Length), out var idx) ? idx : -1;
    }

    /// <summary>고른 문장 — 그대로 보낼 수 있는 코드블록(탭 한 번으로 복사) + 쓰는 법.</summary>
    internal static string PromptText(int index)
    {
        // The index must fall inside AiPromptLibrary.All; anything outside, including -1, gets the
        // retry text.
        if (index < 0 || index >= AiPromptLibrary.All.Length)
            return "문장을 찾지 못했습니다. /prompt 로 다시 선택해 주세요.";
        var p = AiPromptLibrary.All[index];
        // parse_mode 없이 보냅니다 — 문장 안의 *·_ 가 강조 문법으로 먹히면 텔레그램이 전송을 거절합니다.
        return $"{p.Title}\n{p.Purpose}\n\n" +
               "```\n" + p.Text.Trim() + "\n```\n\n" +
               "↑ 문장을 꾹 눌러 복사 → AI 앱에 사진과 함께 붙여넣기";
    }

    /// <summary>"오늘 현황" 버튼 — 수신함 오늘 건수 + 대기 건수.</summary>
    private static string TodayStatusText(AppDb db)
    {
        // Both ends of the range are today, so only items received today are counted.
        var items = db.GetTelegramInboxItems(DateTime.Today, DateTime.Today);
        // Statuses are counted by exact text. Items with any other status add to the total but to
        // neither the pending count nor the done count; for example 5 items with 2 pending and 2
        // done leave 1 in neither.
        var pending = items.Count(x => x.Status == "대기");
        var done = items.Count(x => x.Status == "처리완료");
        // Purchase counts every mode that is not "sale", using the same rule as GetMode.
        var purchaseCount = items.Count(x => x.Mode != "sale");
        var saleCount = items.Count(x => x.Mode == "sale");
        // The closing line depends only on whether anything is still pending.
        return $"📊 오늘 수신 현황\n\n" +
               $"수신: {items.Count}건 (매입 {purchaseCount} · 매출 {saleCount})\n" +
               $"대기: {pending}건 / 처리완료: {done}건\n\n" +
               (pending > 0 ? "사무실 PC의 매입/매출 입력(자동)에서 확정하세요." : "모두 처리되었습니다. 👍");
    }

    /// <summary>도움말 — 봇으로 뭘 할 수 있는지, 매입/매출 모드의 차이, 보낼 수 있는 것.</summary>
    private static string HelpText(AppDb db, long chatId)
    {
        var mode = GetMode(db, chatId);
        return $"📖 바로장부 자동스캔 도움말\n\n" +
               $"1) 아래 버튼으로 매입/매출 모드를 고르고\n" +
               $"2) 영수증·주문서 사진을 보내거나, 카톡/문자로 온 주문을 복사해 텍스트로 보내면\n" +
               $"3) 자동 인식 후 사무실 PC의 매입/매출 입력(자동) 검수함에 들어갑니다.\n" +
               $"4) PC에서 내용 확인 → 확정하면 장부에 저장됩니다.\n\n" +
               $"✍ 텍스트 주문은 한 줄에 한 품목씩 '양파 2' 꼴이 가장 잘 읽혀요.\n\n" +
               $"현재 모드: {ModeEmoji(mode)} {ModeLabel(mode)}\n" +
               $"🤖 /prompt — 사진과 함께 AI에게 붙여넣을 문장을 여기서 바로 복사할 수 있어요.\n\n" +
               $"명령: /start /mode /purchase /sale /status /prompt /help";
    }

    /// <summary>채팅 ID를 저장해 두었으면 그 채팅만 받는다. 비워 두면(사진 수신만 쓰는 경우) 어느 채팅이든 받는다.</summary>
    private static bool IsOwnChat(AppDb db, long chatId) =>
        db.GetSetting("telegram.chat_id", "").Trim() is var own && (own.Length == 0 || own == chatId.ToString());

    /// <summary>
    /// Handles one incoming message. Photos and image documents go through duplicate checks,
    /// archiving, queueing and scanning; other messages are treated as commands or text orders.
    /// Every reply carries the main keyboard unless noted.
    /// </summary>
    private static async Task HandleMessage(AppDb db, string botToken, JsonElement message, CancellationToken token)
    {
        long chatId = 0;
        // Chat id stays 0 when the message has no chat. Every reply below is skipped for 0.
        if (message.TryGetProperty("chat", out var chat) && chat.TryGetProperty("id", out var idProp)) chatId = idProp.GetInt64();
        // /start answers any chat, since its reply tells the chat ID to enter in the settings.
        if (!IsOwnChat(db, chatId) && !(message.TryGetProperty("text", out var startEl)
                && (startEl.GetString() ?? "").Trim().Split(' ')[0].ToLowerInvariant() == "/start")) return;

        // The sender is shown as "first (@username)" when a username exists, otherwise as the
        // first name; it stays empty when there is no "from".
        var sender = "";
        if (message.TryGetProperty("from", out var fromElem))
        {
            var first = fromElem.TryGetProperty("first_name", out var fn) ? fn.GetString() : "";
            var user = fromElem.TryGetProperty("username", out var un) ? un.GetString() : "";
            sender = !string.IsNullOrEmpty(user) ? $"{first} (@{user})" : first ?? "";
        }
        var caption = message.TryGetProperty("caption", out var capEl) ? capEl.GetString() ?? "" : "";

        // A null file id after the checks below means the message is text, not an image.
        string? fileId = null;
        string uniqueId = "";
        // 문서로 온 이미지는 텔레그램이 준 파일명의 확장자를 씁니다(없으면 .jpg).
        var ext = ".jpg";
        // photo 배열은 여러 크기 — 맨 뒤(가장 큰 것)를 씀.
        if (message.TryGetProperty("photo", out var photo) && photo.ValueKind == JsonValueKind.Array && photo.GetArrayLength() > 0)
        {
            // Telegram lists photo sizes from smallest to largest, so the last entry is the
            // biggest.
            var largest = photo[photo.GetArrayLength() - 1];
            // A photo entry without file_id makes GetProperty throw. PollOnce catches that and
            // skips the update.
            fileId = largest.GetProperty("file_id").GetString();
            uniqueId = largest.TryGetProperty("file_unique_id", out var ui) ? ui.GetString() ?? "" : "";
        }
        // 사진을 "파일"로 보냈으면 document로 옴 — 이미지면 같이 접수.
        else if (message.TryGetProperty("document", out var doc)
                 && doc.TryGetProperty("mime_type", out var mime)
                 && (mime.GetString() ?? "").StartsWith("image/"))
        {
            // An image sent as a file arrives as a document. Only mime types that start with
            // "image/" are accepted.
            fileId = doc.GetProperty("file_id").GetString();
            uniqueId = doc.TryGetProperty("file_unique_id", out var dui) ? dui.GetString() ?? "" : "";
            // For example, "scan.png" gives ".png", while a name without an extension keeps
            // ".jpg".
            if (doc.TryGetProperty("file_name", out var fName) && fName.GetString() is { Length: > 0 } docName && Path.HasExtension(docName)) ext = Path.GetExtension(docName);
        }

        if (fileId == null)
        {
            // 텍스트 주문 — 카톡/문자에서 복사해 보낸 주문 목록을 매입·매출로 접수합니다.
            var text = message.TryGetProperty("text", out var txtEl) ? (txtEl.GetString() ?? "").Trim() : "";
            // Messages with no text, such as stickers, and messages with no chat are ignored.
            if (chatId == 0 || text.Length == 0) return;
            // The command is the first word, lowercased, so "/START now" matches "/start". Any
            // other form of the first word does not match a case.
            var cmd = text.Split(' ')[0].ToLowerInvariant();
            switch (cmd)
            {
                case "/start":
                    await Send(botToken, chatId,
                        $"📗 바로장부 자동스캔 봇\n\n" +
                        $"📸 영수증/주문서 사진이나 ✍ 주문 텍스트(카톡 복사)를 보내면 매입·매출로 자동 접수됩니다!\n\n" +
                        $"현재 모드: {ModeEmoji(GetMode(db, chatId))} {ModeLabel(GetMode(db, chatId))}\n" +
                        $"🔑 채팅 ID: {chatId}", MainKeyboard(db, chatId), token);
                    break;
                case "/help":
                    await Send(botToken, chatId, HelpText(db, chatId), MainKeyboard(db, chatId), token);
                    break;
                case "/mode":
                    await Send(botToken, chatId,
                        "모드를 선택하세요:",
                        MainKeyboard(db, chatId), token);
                    break;
                case "/purchase":
                case "/buy":
                    SetMode(db, chatId, "purchase");
                    await Send(botToken, chatId, $"📥 매입 모드로 전환되었습니다.\n영수증 사진을 보내주세요!", MainKeyboard(db, chatId), token);
                    break;
                case "/sale":
                case "/sell":
                    SetMode(db, chatId, "sale");
                    await Send(botToken, chatId, $"📤 매출 모드로 전환되었습니다.\n주문서/영수증 사진을 보내주세요!", MainKeyboard(db, chatId), token);
                    break;
                case "/status":
                    await Send(botToken, chatId, TodayStatusText(db), MainKeyboard(db, chatId), token);
                    break;
                case "/prompt":
                case "/ai":
                    await Send(botToken, chatId, PromptListText(), PromptKeyboard(), token);
                    break;
                default:
                    // Unknown slash commands are ignored without a reply. Only text that does not
                    // start with "/" is taken as an order.
                    if (!text.StartsWith('/'))
                    {
                        var textMode = GetMode(db, chatId);
                        // The order is filed under the chat's current mode, and the returned
                        // fields decide which reply is sent.
                        var intake = TextOrderIntake.Accept(db, sender, text, textMode, null);
                        InboxEvents.Raise();
                        // 영수증 원글을 통째로 붙여넣은 경우는 따로 알리고, 고칠 단서를 함께 줍니다.
                        if (intake.RawDump)
                            await Send(botToken, chatId, RawReceiptTextGuard.BotAdvice(intake.Verdict), MainKeyboard(db, chatId), token);
                        else
                        {
                            // A read count above zero chooses the success reply. When more than
                            // one sheet was read, the sheet names are listed in place of the
                            // partner line and item count.
                            var catalogued = intake.ReadCount > 0;
                            var partnerLine = intake.PartnerGuess.Length > 0 ? $"거래처: {intake.PartnerGuess}\n" : "";
                            var head = catalogued
                                ? $"✅ {ModeEmoji(textMode)} {ModeLabel(textMode)} 텍스트 접수!\n\n" +
                                  (intake.Sheets > 1
                                      ? $"영수증 {intake.Sheets}장을 따로 접수했습니다:\n - {string.Join("\n - ", intake.SheetNames)}\n"
                                      : partnerLine + $"품목 {intake.ReadCount}건\n") + "\n"
                                : $"📦 {ModeEmoji(textMode)} {ModeLabel(textMode)} 텍스트 접수! (품목 자동인식은 안 됐어요 — 한 줄에 한 품목씩 '양파 2' 꼴이면 잘 읽혀요)\n\n";
                            await Send(botToken, chatId,
                                head +
                                $"사무실 PC의 {ModeLabel(textMode)}입력(자동)에서 확인 후 확정하세요.", MainKeyboard(db, chatId), token);
                        }
                    }
                    break;
            }
            return;
        }

        // A resend can be recognized by file_unique_id alone, before any download. The empty first
        // argument leaves the byte hash out of this lookup.
        if (uniqueId.Length > 0)
        {
            var dup = db.FindAutoScanByImageHash("", uniqueId);
            if (dup != null)
            {
                // 재전송 — 두 번 읽지 않음.
                if (chatId != 0) await Send(botToken, chatId, DuplicatePhotoReply(dup), MainKeyboard(db, chatId), token);
                return;
            }
        }

        // If the download fails to resolve a file path, the photo is dropped without a reply, and
        // the offset still moves past it.
        var bytes = await DownloadFile(botToken, fileId, token);
        if (bytes == null) return;
        var mode = GetMode(db, chatId);
        var received = DateTime.Now;
        // The second check, on the SHA-256 of the bytes, catches the same image resent under a
        // different file_unique_id.
        var (sameBytes, inboxId, scanId, archived) = AcceptPhotoBytes(db, bytes, ext, mode, sender, caption, uniqueId, received);
        if (sameBytes != null)
        {
            if (chatId != 0) await Send(botToken, chatId, DuplicatePhotoReply(sameBytes), MainKeyboard(db, chatId), token);
            return;
        }
        // The archived file name becomes the label on the inbox row.
        var fileLabel = Path.GetFileName(archived);
        // Raised once the rows exist, so the photo is visible on the PC before scanning starts.
        InboxEvents.Raise();

        // AI 인식 동의가 없으면 스캔하지 않고 수신함에만 둡니다.
        if (AiConsent.Missing(db, false))
        {
            // The photo stays queued but unscanned until consent is given on the PC.
            if (chatId != 0) await Send(botToken, chatId, TelegramConsentSkipReply(mode), MainKeyboard(db, chatId), token);
            return;
        }

        // The progress message is sent without a keyboard; the result message that follows carries
        // it.
        if (chatId != 0) await Send(botToken, chatId, $"🔄 {ModeEmoji(mode)} {ModeLabel(mode)} 모드로 스캔 중...", null, token);
        try
        {
            // The scan reads the archived file, not the downloaded bytes.
            var result = await GeminiScanService.ScanAsync(db, archived, mode);
            // Lines with a zero Amount use quantity times unit price. For example, 3 × 1,500 gives
            // 4,500, added to the other lines.
            var amount = result.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
            // The row queued by AcceptPhotoBytes is rewritten in place under its scanId with the
            // scan result.
            db.SaveAutoScanItem(ScannedPhotoItem(scanId, mode, archived, received, result));
            var summary = $"{(string.IsNullOrEmpty(result.PartnerName) ? "거래처 미인식" : result.PartnerName)} / {result.Items.Count}품목 / {amount:#,0}원";
            // The inbox row is rewritten under the same id with the summary. Its status stays
            // pending until it is confirmed on the PC.
            db.SaveTelegramInboxItem(new TelegramInboxItem(inboxId, received, sender, fileLabel, "대기", summary, string.IsNullOrEmpty(caption) ? "" : "메모: " + caption, mode, "telegram"));
            InboxEvents.Raise();
            if (chatId != 0)
            {
                // The offline provider gives mock results, so the reply warns that partner and
                // items will not match the photo.
                var advisory = result.Provider == "offline"
                    ? "\n\n⚠ 지금은 '오프라인 모의' 인식입니다 — 거래처·품목이 실제와 다릅니다.\nPC 환경설정 > AI / OCR 에 Gemini API 키를 넣으면 실제 인식으로 바뀝니다."
                    : "";
                await Send(botToken, chatId,
                    $"✅ {ModeLabel(mode)} 접수 완료!\n\n" +
                    $"거래처: {(string.IsNullOrEmpty(result.PartnerName) ? "(미인식)" : result.PartnerName)}\n" +
                    $"품목: {result.Items.Count}건 / 합계 {amount:#,0}원\n\n" +
                    $"사무실 PC의 {ModeLabel(mode)}입력(자동)에서 확인 후 확정하세요." + advisory, MainKeyboard(db, chatId), token);
            }
        }
        catch (Exception ex)
        {
            // 스캔 실패해도 수신함에는 들어가 있으니 PC에서 손으로 처리 가능.
            if (chatId != 0) await Send(botToken, chatId, $"📦 {ModeLabel(mode)} 접수 완료! (자동 스캔은 건너뜀)\n사유: {ex.Message}\n\n사무실 PC의 {ModeLabel(mode)}입력(자동)에서 ▶AI스캔으로 처리하세요.", MainKeyboard(db, chatId), token);
        }
    }

    /// <summary>동의가 없어 자동 스캔을 건너뛰고 수신함에만 넣은 텔레그램 사진에 보내는 답장.</summary>
    internal static string TelegramConsentSkipReply(string mode) =>
        $"📦 {ModeLabel(mode)} 접수 완료! (자동 스캔은 건너뜀)\n무료 등급 기간에는 PC에서 [AI 인식 동의]를 먼저 해 주세요.\n\n" +
        $"동의한 뒤 사무실 PC의 {ModeLabel(mode)}입력(자동)에서 ▶AI스캔으로 처리하세요.";

    /// <summary>수신한 사진을 보관폴더에 받아 두고 수신함·대기행에 등록(받고 즉시 스캔하기 전). 같은 바이트(해시)면 기존 행을 내줍니다.</summary>
    internal static (AutoScanItem? existing, long inboxId, long scanId, string archived) AcceptPhotoBytes(AppDb db, byte[] bytes, string ext, string mode, string sender, string caption, string uniqueId, DateTime now, Func<byte[], string, string>? save = null)
    {
        // 같은 바이트(해시)나 같은 file_unique_id로 이미 받은 사진이면 기존 행을 돌려줍니다.
        var hash = ScanChecks.Sha256Hex(bytes);
        // A match by byte hash or by file_unique_id returns the existing row with zero ids and an
        // empty path. Callers must check the first element before using the rest.
        var byHash = db.FindAutoScanByImageHash(hash, uniqueId);
        if (byHash != null) return (byHash, 0, 0, "");

        // The save function can be injected and defaults to ReceiptArchiveService.SaveBytes. The
        // file is archived before any row is written, so each row refers to a real path.
        var archived = (save ?? ReceiptArchiveService.SaveBytes)(bytes, ext);
        var fileLabel = Path.GetFileName(archived);
        // The inbox row starts pending with an empty summary; the summary is filled in after a
        // scan.
        var inboxId = db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, sender, fileLabel, "대기", "", string.IsNullOrEmpty(caption) ? "" : "메모: " + caption, mode, "telegram"));
        // The queued scan row stores the composed hash, so later lookups by hash or file_unique_id
        // find this photo.
        var scanId = db.SaveAutoScanItem(new AutoScanItem(0, mode, now, "", archived, "대기", 0, "", $"텔레그램 {now:MM-dd HH:mm}", "", ScanChecks.ComposeImageHash(hash, uniqueId)));
        // The photo is also recorded as a receipt file with source "telegram", and its caption is
        // kept as the memo.
        db.SaveReceiptFile(new ReceiptFile(0, now, "telegram", "", 0, archived, fileLabel, 0, caption));
        return (null, inboxId, scanId, archived);
    }

    /// <summary>스캔 결과를 보관 행으로 담습니다. 검수 체크(ScanChecks) 붙임.</summary>
    internal static AutoScanItem ScannedPhotoItem(long scanId, string mode, string archived, DateTime received, GeminiScanResult result)
    {
        // The amount uses the same rule as HandleMessage: when a line's Amount is zero, quantity
        // times unit price is used.
        var amount = result.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
        // The scanned date is normalized with the received time as a fallback. The sale flag
        // changes the check, and any problem comes back as a warning.
        var date = ScanChecks.NormalizeScanDate(result.Date, received, out var dateWarning, mode == "sale");
        var reasons = new List<string>();
        if (dateWarning != null) reasons.Add(dateWarning);
        // Verification reasons are added after the date warning, so that warning comes first in
        // the basis text.
        reasons.AddRange(ScanChecks.Verify(result, mode == "sale" ? "sale" : "purchase"));
        var basis = ScanChecks.AppendCheckReasons($"텔레그램 {received:MM-dd HH:mm}", reasons);
        // The status becomes scan-complete, and the full scan result is stored as JSON for review
        // on the PC.
        return new AutoScanItem(scanId, mode, date, result.PartnerName, archived, "스캔완료", amount,
            System.Text.Json.JsonSerializer.Serialize(result), basis, "", "");
    }

    /// <summary>보낸 사람에게 돌려주는 답 — 같은 사진이면 다시 읽지 않았음을 알림.</summary>
    internal static string DuplicatePhotoReply(AutoScanItem dup) =>
        $"이 사진은 {ScanChecks.ReceivedLabel(dup)}에 이미 받았습니다. 다시 읽지 않았습니다(포인트 차감 없음)." +
        $"\n({(dup.PartnerName.Trim().Length > 0 ? dup.PartnerName.Trim() + " · " : "")}{AutoPurchasePage.StatusLabel(dup.Status)})";

    /// <summary>
    /// 한 줄에서 수량이 글자에 붙은 형식('양파2'·'계란20') 감지.
    /// 한 줄로 온 주문 목록을 품목별로 나눌지 판정하는 데 씁니다.
    /// </summary>
    private static readonly Regex AttachedQtyRe = new(@"^[가-힣a-zA-Z]+\d+(\.\d+)?$", RegexOptions.Compiled);

    /// <summary>줄바꿈 없이 한 줄로 온 주문을 한 줄에 한 품목씩 나눕니다(보수적).</summary>
    internal static string NormalizeOrderText(string? text)
    {
        // CRs are removed and the text trimmed before any split, so Windows line breaks do not
        // count as text.
        text = (text ?? "").Replace("\r", "").Trim();
        // Text that is empty or already has several lines is returned unchanged.
        if (text.Length == 0 || text.Contains('\n')) return text;   // 이미 여러 줄 — 손대지 않음
        var tokens = text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).ToList();
        // Text is split only when at least two tokens carry a number stuck to the word. For
        // example, "onion2 egg20 milk" has two such tokens and becomes three lines, while "onion 2
        // egg 20" has none and stays as it is.
        if (tokens.Count(t => AttachedQtyRe.IsMatch(t)) < 2) return text;
        return string.Join("\n", tokens);
    }

    /// <summary>
    /// 텍스트로 보낸 주문 목록을 매입(purchase)/매출(sale)로 접수:
    /// 정리한 원글(.txt)을 보관폴더에 남기고, 로컬 파서로 품목을 읽어
    /// 수신함과 자동스캔 대기행에 올립니다.
    /// </summary>
    internal static (long inboxId, long scanId, string matchedPartner, List<OrderTextParser.Item> items)
        AcceptTextOrder(AppDb db, string sender, string rawText, string mode, string? memo = null)
    {
        var now = DateTime.Now;
        // The normalized text is used for parsing and archiving. The raw text is still used for
        // partner names, charges and the preview.
        var trimmed = NormalizeOrderText(rawText);
        var lineItems = trimmed.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        // 붙여넣은 글에서 거래처 이름을 고릅니다(당사 사업자명은 거름).
        var txKind = mode == "sale" ? TransactionKind.Sale : TransactionKind.Purchase;
        // Sales are matched against store partners and purchases against supplier partners.
        var txPartyKind = mode == "sale" ? PartnerKind.Store : PartnerKind.Supplier;
        // The company's own name is passed along so it is not picked as the partner.
        var ourName = db.GetSetting("company.name", "");
        var matchedPartner = "";
        // A partner name that appears in the pasted text is tried first.
        var pastedHead = PastedPartyNames.ChooseFor(PastedPartyNames.Extract(rawText), txKind, ourName);
        if (pastedHead.Length > 0)
        {
            var (sheetMatches, roughMatches) = StoreColumnOrders.Match(
                db.GetPartners(txPartyKind, "").Where(x => x.IsActive), pastedHead);
            // 맞은 거래처가 있으면 첫 것을, 없으면 느슨하게 맞은 것 중 이름이 가장 짧은 것을 씁니다.
            matchedPartner = sheetMatches.Select(x => x.Name).FirstOrDefault()
                ?? roughMatches.OrderBy(x => x.Name.Length).Select(x => x.Name).FirstOrDefault() ?? "";
        }
        // 거래처를 못 찾았으면 첫 줄의 첫 낱말이 거래처 이름인지 봅니다.
        var firstToken = matchedPartner.Length == 0 && lineItems.Count > 0
            ? lineItems[0].Split([' ', '\t'])[0].TrimEnd(':', ',')
            : "";
        // This fallback runs only when no partner was found. For example, a first line "Kim: onion
        // 2" gives "Kim", which must score at least 0.75 against an allowed partner name.
        if (firstToken.Length > 0)
        {
            // 비슷한 정도 0.75 이상 중 가장 비슷한 이름을 거래처로 씁니다.
            matchedPartner = PartnerEntryFilter.ForNewEntry(db.GetPartners(txPartyKind, ""))
                .Select(p => (Name: p.Name, Score: GeminiScanService.NameSimilarity(firstToken, p.Name)))
                .Where(x => x.Score >= 0.75)
                .OrderByDescending(x => x.Score).Select(x => x.Name).FirstOrDefault() ?? "";
        }

        // 첫 줄에서 거래처를 찾았으면 그 줄은 품목에서 뺍니다.
        var effective = (pastedHead.Length == 0 && matchedPartner.Length > 0) ? string.Join("\n", lineItems.Skip(1)) : trimmed;

        // 쉼표 없이 줄바꿈만으로 된 주문도 잡도록 공백 구분 파서를 함께 돌림.
        var lines = OrderTextParser.Parse(effective);
        // 매입이면 단가가 붙은 줄 파서도 돌려, 단가나 숫자 흔적이 있는 줄만 씁니다.
        var purchaseLines = mode == "sale" ? new List<PurchaseTextParser.Item>()
            : PurchaseTextParser.Parse(effective)
                .Where(x => x.UnitPrice > 0 || System.Text.RegularExpressions.Regex.IsMatch(x.Raw, @"\d")).ToList();
        // For purchases, the priced parser wins whenever it keeps at least one line. Sales always
        // use OrderTextParser.
        var usePurchaseLines = purchaseLines.Count > 0;
        // The count follows whichever parser was chosen and decides both the summary and the row
        // status.
        var parsedCount = usePurchaseLines ? purchaseLines.Count : lines.Count;

        // 정리한 원글(.txt)을 보관폴더에 남김 — PC에서 다시 펼쳐 볼 수 있게.
        var archived = ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(trimmed), ".txt");
        // The archived .txt file name becomes the inbox label, as with photos.
        var fileLabel = Path.GetFileName(archived);
        // With no lines parsed, the summary says the order must be sorted out on the PC.
        var summary = parsedCount <= 0
            ? $"텍스트 접수 (자동인식 안 됨 — PC에서 정리)"
            : $"텍스트 {(mode == "sale" ? "주문" : "매입")} · {parsedCount}품목" +
              (matchedPartner.Length > 0 ? " · " + matchedPartner : "");
        // The inbox memo is a one-line preview limited to 60 characters. An 80-character text
        // keeps its first 60 characters and gets "…" added.
        var oneLine = rawText.Replace("\r", "").Replace('\n', ' ').Trim();
        if (oneLine.Length > 60) oneLine = oneLine.Substring(0, 60) + "…";
        // The source recorded on the inbox row comes from the sender, not a fixed "telegram".
        var inboxId = db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, sender, fileLabel, "대기", summary, oneLine, mode, MobileInbox.SourceOfSender(sender)));

        // The rule-based result reuses the scan result shape so the PC review works the same way
        // as for photos. Priced purchase lines get unit "개" and an amount of quantity times price.
        var result = new GeminiScanResult
        {
            PartnerName = matchedPartner,
            Date = now.ToString("yyyy-MM-dd"),
            Items = usePurchaseLines
                ? purchaseLines.Select(x => new GeminiScanLine { Name = x.Name, Spec = x.Spec, Unit = "개", Quantity = x.Qty, UnitPrice = x.UnitPrice, Amount = x.Qty * x.UnitPrice, Barcode = x.Barcode }).ToList()
                : lines.Select(x => new GeminiScanLine { Name = x.Name, Spec = x.Spec, Unit = x.Unit, Quantity = x.Qty }).ToList(),
            SceneType = "order",
            Provider = "rule",
            RawText = trimmed,
        };
        // 매입이면 부가세·입금액 줄을 원글에서 거둡니다.
        if (mode != "sale")
        {
            (result.VatTotal, result.DepositTotal) = ReceiptCharges.Extract(rawText);
        }
        // Order lines without prices have a zero amount, so a sale text usually totals 0.
        var amount = result.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
        // A row with parsed items is stored as scan-complete; otherwise it stays pending. The memo
        // defaults to a timestamp label.
        var itemId = db.SaveAutoScanItem(new AutoScanItem(0, mode, now, matchedPartner,
            archived, parsedCount > 0 ? "스캔완료" : "대기", amount,
            System.Text.Json.JsonSerializer.Serialize(result),
            memo ?? $"텔레그램 {now:MM-dd HH:mm}", "", ""));
        return (inboxId, itemId, matchedPartner, lines);
    }

    /// <summary>getFile로 실제 파일 경로를 구해 바이트 배열로 받기.</summary>
    private static async Task<byte[]?> DownloadFile(string botToken, string fileId, CancellationToken token)
    {
        // The file id is escaped because it is placed in the query string. The real path comes
        // from getFile.
        var infoUrl = $"https://api.telegram.org/bot{botToken}/getFile?file_id={Uri.EscapeDataString(fileId)}";
        using var infoResp = await Http.GetAsync(infoUrl, token);
        // A non-2xx getFile response, or a missing or empty path below, returns null, and the
        // caller then drops the photo silently.
        if (!infoResp.IsSuccessStatusCode) return null;
        using var infoDoc = JsonDocument.Parse(await infoResp.Content.ReadAsStringAsync(token));
        if (!infoDoc.RootElement.TryGetProperty("result", out var result) || !result.TryGetProperty("file_path", out var pathProp)) return null;
        var filePath = pathProp.GetString();
        if (string.IsNullOrEmpty(filePath)) return null;
        // Files are downloaded from the separate file endpoint, which also carries the bot token.
        var fileUrl = $"https://api.telegram.org/file/bot{botToken}/{filePath}";
        // GetByteArrayAsync throws on a non-2xx status. That HttpRequestException passes
        // PollOnce's filter, so PollLoop waits 5 seconds and fetches this update again.
        return await Http.GetByteArrayAsync(fileUrl, token);
    }
}
