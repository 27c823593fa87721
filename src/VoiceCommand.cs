using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 수달을 꾹 누른 채 말하면 화면을 열거나 장부를 조회해 주는 말로 시키기 (베타).
///
/// <para>말소리는 회사 서버가 글로 받아쓰고 뜻(화면·기간·거래처·품목)만 돌려줍니다. 금액과 수량은
/// <b>이 PC의 장부</b>에서 읽어 만들며, 계산해서 저장하거나 지우는 일은 하지 않습니다.</para>
///
/// <list type="bullet">
/// <item>꾹 누르며 말한다 → <see cref="VoiceRecorder"/>가 녹음</item>
/// <item>손을 뗀다 → 서버가 받아쓰고 뜻을 정한다 → 그 뜻을 "화면 열기/매출·매입/미수금·미지급금/재고" 중
///   하나로 맞추고 장부에 질문만 한다 (계산·저장·삭제 없음 — 베타는 전부 조회) → 수달이 말한다</item>
/// </list>
///
/// <para>이용 한도는 서버가 지키고, 이 객체는 서버가 돌려준 숫자를 보여 줄 뿐 숫자를 직접 만들지 않습니다.</para>
/// </summary>
internal sealed class VoiceCommand : IDisposable
{
    /// <summary>손을 이만큼 누르고 있으면 자동으로 멈춥니다 (= 15초).</summary>
    internal const double MaxSeconds = 15.0;

    /// <summary>이보다 짧으면 서버에 보내지 않습니다 (= 0.6초).</summary>
    internal const double MinSeconds = 0.6;

    /// <summary>마이크 사용 안내를 한 번만 보여 주기 위한 기억.</summary>
    private const string NoticeKey = "voice.beta_notice";

    private readonly Form _owner;
    private readonly AppDb _db;
    private readonly PetStage _pet;
    private readonly Func<string, bool> _openPage;

    /// <summary>받아쓰는 중에는 손을 또 누를 수 없게 합니다. (한 번에 하나)</summary>
    private bool _busy;

    /// <summary>시험용 고리. 마이크와 서버 없이도 실제 코드로 시험합니다.</summary>
    internal static Func<byte[]>? RecordForTest;
    internal static Func<string, byte[], Task<(int, string)>>? SendForTest;

    /// 서버가 알려 주는 말로 시키기의 이용 현황. 연결되면 드러나고 끄면 사라집니다.
    public VoiceStatus? Status { get; private set; }

    /// <summary>연결이 되고 회사가 켜 둔 상태에서만 보입니다.</summary>
    public bool Available => Status is { Enabled: true } && FeatureAccess.IsOpen(_db, "voice");

    /// <summary>시험용: 마지막으로 정해진 뜻.</summary>
    internal VoiceIntent? LastIntentForTest { get; private set; }
    internal string LastAnswerForTest { get; private set; } = "";

    public VoiceCommand(Form owner, AppDb db, PetStage pet, Func<string, bool> openPage)
    {
        _owner = owner; _db = db; _pet = pet; _openPage = openPage;
        _maxTimer.Tick += (_, _) =>
        {
            _maxTimer.Stop();
            // Ends the hold only if recording is still running or the test hook is set.
            if (_recorder.Recording || RecordForTest is not null) _pet.EndHoldForTest();
        };
    }

    /// <summary>
    /// 이 장비가 말로 시키기를 쓸 수 있는지 서버에 묻습니다.
    /// 닿지 않으면 연결되기 전과 같이 보이지도 않습니다.
    /// </summary>
    public async Task RefreshAsync()
    {
        // When the feature is closed, Status is cleared without contacting the server.
        if (!FeatureAccess.IsOpen(_db, "voice")) { Status = null; return; }
        try
        {
            var (code, text) = await PostAsync("/ai/voice/status", []);
            // Any reply other than 200 hides the feature, the same as no connection.
            Status = code == 200 ? ParseStatus(text) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        { Status = null; }
    }

    /// <summary>서버는 같은 숫자를 음성 응답(/command의 voice)에도 실어 보냅니다 —
    /// 숫자가 voice 안에 있든 바깥에 있든 같은 모양으로 읽습니다.</summary>
    internal static VoiceStatus ParseStatus(string body)
    {
        using var doc = JsonDocument.Parse(body);
        // Reads either the status reply itself or the "voice" object nested in a command reply.
        // Missing or non-integer numbers become 0.
        var j = doc.RootElement.TryGetProperty("voice", out var v) ? v : doc.RootElement;
        int Int(string name) => j.TryGetProperty(name, out var e) && e.TryGetInt32(out var n) ? n : 0;
        // Only a JSON true enables the feature. A string "true" or the number 1 does not.
        var enabled = j.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True;
        return new VoiceStatus(enabled, Int("today"), Int("dayLimit"), Int("month"), Int("monthLimit"),
            j.TryGetProperty("note", out var n1) ? n1.GetString() ?? "" : "");
    }

    /// <summary>서버 없이 시험하려고 연결 상태를 직접 넣습니다.</summary>
    internal void SetStatusForTest(VoiceStatus status) { Status = status; }

    /// <summary>한 번도 쓰지 않았거나 닿지 않을 때 풍선이 보여 줄 말.</summary>
    public void ShowHelp()
    {
        var left = Status is { } s ? $"\n(오늘 남은 횟수 {s.LeftToday}번 · 베타 무료)" : "";
        _pet.ShowVoice("greet",
            "수달을 꾹 누른 채 말해 보세요\n" +
            "예) 오늘 매출 얼마야 · 삼일유통 미수금\n" +
            "양파 재고 · 매입 입력 열어 줘" + left, 7, persist: true);
    }

    /// <summary>꾹 누르는 순간 시작합니다 — 누르는 동안만 마이크를 듣습니다.</summary>
    public void BeginListening()
    {
        if (_busy) { _pet.ShowVoice("think", "앞의 말을 아직 생각하고 있어요", 2, persist: true); return; }
        if (!EnsureNotice()) return;

        if (RecordForTest is null)
        {
            if (!VoiceRecorder.HasMicrophone || !_recorder.Start())
            {
                _pet.ShowVoice("sorry", "마이크를 찾지 못했어요\n헤드셋·마이크를 꽂고 다시 해 주세요", 5, persist: false);
                return;
            }
        }
        // Stopping first restarts the 15 s countdown from this press.
        _maxTimer.Stop(); _maxTimer.Start();
        // 15 + 2 = 17 s, so the balloon outlasts the automatic stop.
        _pet.ShowVoice("listen", "듣고 있어요…\n다 말하고 손을 떼세요", MaxSeconds + 2, persist: true);
    }

    /// <summary>손을 떼면 보냅니다. 마이크를 바로 닫아야 장치가 켜진 채 남지 않습니다.</summary>
    public async void EndListening()
    {
        _maxTimer.Stop();
        byte[]? wav;
        if (RecordForTest is { } again) wav = again();
        else
        {
            if (!_recorder.Recording) return;   // 너무 짧아 시작이 안 됐던 경우
            wav = _recorder.Stop();
        }
        if (wav is null || VoiceRecorder.Seconds(wav) < MinSeconds)
        { Show(new VoiceAnswer(false, "너무 짧았어요\n수달을 꾹 누른 채 말해 주세요")); return; }

        // Set only once audio is in hand. BeginListening refuses while it is set, and finally
        // clears it even if RunAsync throws.
        _busy = true;
        _pet.ShowVoice("think", "생각하고 있어요…", 30, persist: true);
        try { Show(await RunAsync(wav)); }
        finally { _busy = false; }
    }

    /// <summary>한 번만 안내하고, 들은 소리는 서버로 보낸다는 점을 분명히 합니다.</summary>
    private bool EnsureNotice()
    {
        if (_db.GetSetting(NoticeKey, "") == "1" || RecordForTest is not null) return true;
        // Consent comes before the notice. Cancelling either leaves the setting unsaved, so both
        // are asked again next time.
        if (!AiConsent.EnsureInteractive(_owner, _db, baaMode: false)) return false;
        var text =
            "수달에게 말로 시키기 (베타 · 지금은 무료)\n\n" +
            "· 수달을 꾹 누르고 있는 동안만 마이크로 듣습니다. 손을 떼면 보냅니다(최대 15초).\n" +
            "· 말소리는 회사 서버를 거쳐 구글 AI가 글로 받아쓰고, 받아쓴 뒤 바로 삭제합니다(녹음을 남기지 않습니다).\n" +
            "· 지금은 화면 열기와 조회만 합니다(오늘 매출, 거래처 미수금, 품목 재고). 장부에 저장하지는 않습니다.\n" +
            "· 베타 기간 무료 · " + (Status is { } s ? $"하루 {s.DayLimit}번 · 한 달 {s.MonthLimit}번" : "하루 20번 · 한 달 500번") + ".\n\n" +
            "시작할까요?";
        if (MessageBox.Show(_owner, text, "말로 시키기 (베타)", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return false;
        // Saved only after OK.
        _db.SaveSetting(NoticeKey, "1");
        return true;
    }

    private void Show(VoiceAnswer answer)
    {
        LastAnswerForTest = answer.Text;
        // 글자 수에 맞춰 — 짧은 답은 금방 지우고, 긴 답은 읽을 시간을 줍니다(4~12초).
        var seconds = Math.Clamp(3.0 + answer.Text.Length * 0.12, 4.0, 12.0);
        _pet.ShowVoice(answer.Ok ? "done" : "sorry", answer.Text,
            answer.Ok ? Math.Max(seconds, 3) : Math.Min(seconds, 5), persist: false);
    }

    internal async Task<VoiceAnswer> RunAsync(byte[] wav)
    {
        VoiceIntent intent;
        // 이용자에게 보이는 화면 이름을 함께 보내 그중에서 고르게 합니다.
        var pages = VisiblePages().Select(p => p.Label).ToList();
        int code;
        string text;
        try
        {
            (code, text) = await PostAsync("/ai/voice/command", new()
            {
                ["audio_b64"] = Convert.ToBase64String(wav),
                ["mime"] = "audio/wav",
                ["pages"] = pages,
                ["today"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return new(false, "인터넷 연결을 확인해 주세요\n회사 서버에 닿지 못했어요"); }
        catch (InvalidOperationException ex)
        { return new(false, Short(ex.Message)); }

        if (code != 200)
        {
            var detail = CentralVisionProvider.ServerDetail(text);
            // Clearing Status makes Available false, which hides the feature until the next
            // refresh.
            if (code == 403 && detail.Contains("voice_beta_off", StringComparison.Ordinal))
            { Status = null; return new(false, "말로 시키기는 이 매장에서 아직 켜지지 않았어요"); }
            return new(false, Short(detail.Length > 0 ? detail : "AI가 지금 답하지 못했어요. 잠시 뒤 다시 해 주세요"));
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            // The command reply carries fresh counts, so the remaining count added below already
            // includes this request.
            if (doc.RootElement.TryGetProperty("voice", out var status)) Status = ParseStatus(status.GetRawText());
            intent = ParseIntent(doc.RootElement.GetProperty("intent").GetRawText());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        { return new(false, "잘 못 알아들었어요\n다시 한 번 말해 주세요"); }

        LastIntentForTest = intent;
        // Ledger reads run off the UI thread, and OpenPage marshals back to it itself.
        var answer = await Task.Run(() => Execute(intent));
        // The remaining count is added only to successful answers.
        if (answer.Ok && Status is { } s) answer = answer with { Text = answer.Text + $"\n(오늘 남은 말 명령 {s.LeftToday}번)" };
        return answer;
    }

    /// <summary>
    /// Longer text is cut to 60 characters plus an ellipsis.
    /// </summary>
    private static string Short(string text) => text.Length <= 60 ? text : text[..60] + "…";

    /// <summary>서버가 돌려준 글자를 뜻으로 바꿉니다. JSON이 아니면 못 알아들은 것입니다.</summary>
    internal static VoiceIntent ParseIntent(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        string S(string name) => r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "").Trim() : "";
        // A missing or non-numeric confidence becomes 0.
        var c = r.TryGetProperty("confidence", out var conf) && conf.TryGetDouble(out var d) ? d : 0;
        var intent = S("intent");
        // An empty intent becomes "unknown", which falls to the default arm of ExecuteLedger.
        return new VoiceIntent(S("heard"), intent == "" ? "unknown" : intent, S("page"), S("period"), S("partner"), S("item"), c);
    }

    /// <summary>서명한 요청을 회사 서버로 보냅니다(시험 중에는 <see cref="SendForTest"/>로 돌립니다).</summary>
    private async Task<(int Code, string Text)> PostAsync(string path, Dictionary<string, object?> payload)
    {
        var (sec, cid) = CentralPublisher.EffectiveSecret(_db);
        // 비밀값이 아직 없으면 먼저 등록되어 있는지 확인합니다.
        if (sec.Length == 0 && SendForTest is null)
        {
            // allowCreate is false, so this only checks an existing registration. The exception
            // thrown on failure becomes a message in RunAsync and a null Status in RefreshAsync.
            var (ok, why) = await CentralPublisher.EnsureRegisteredAsync(_db, allowCreate: false);
            if (!ok) throw new InvalidOperationException("회사 서버 연결 준비가 안 됐어요. 잠시 뒤 다시 해 주세요");
            (sec, cid) = CentralPublisher.EffectiveSecret(_db);
        }
        // Falls back to the machine name when there is no install id. The X-Install-Id header is
        // then left off.
        payload["client_id"] = cid.Length > 0 ? cid : Environment.MachineName;
        // The body is serialized once. The same bytes are signed and sent, so the signature covers
        // exactly what the server receives.
        var body = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        if (SendForTest is { } send) return await send(path, body);

        var baseUrl = _db.GetSetting("central.base_url", "https://api.ledger-central.example").Trim().TrimEnd('/');
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // A timeout surfaces as TaskCanceledException, which both callers catch.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Timestamp", ts);
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Signature", CentralPublisher.Sign(sec, ts, body));
        if (cid.Length > 0) client.DefaultRequestHeaders.TryAddWithoutValidation("X-Install-Id", cid);
        using var response = await client.PostAsync(baseUrl + path, content);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// 이용자에게 <b>보이는</b> 화면 목록 — 숨긴 화면은 빼고, 이름에서 앞 번호를 뗍니다.
    /// </summary>
    internal List<(string Label, string Key)> VisiblePages() =>
        PageCatalog.TreePages.SelectMany(s => s.Items)
            .Where(i => PageCatalog.IsVisible(_db, i.Key))
            .Select(i => (Label: StripNumber(i.Label), i.Key)).ToList();

    /// <summary>"1. 매출 입력" → "매출 입력". (받아쓰기가 '매출 입력'이라 말하지 "1. 매출 입력"이라 하지 않으니까)</summary>
    private static string StripNumber(string label)
    {
        var t = label.Trim();
        var dot = t.IndexOf('.');
        // A number of up to three digits before a dot is removed: "12. 매출 입력" becomes "매출 입력". "A.
        // 매출" and ".5 매출" are kept as they are.
        return dot > 0 && dot <= 3 && t[..dot].All(char.IsDigit) ? t[(dot + 1)..].Trim() : t;
    }

    /// <summary>화면 열기는 화면을 만지므로 UI 스레드에서, 질문은 따로 스레드에서 합니다.</summary>
    internal VoiceAnswer Execute(VoiceIntent v)
    {
        if (v.Intent == "open_page") return OpenPage(v);
        return ExecuteLedger(_db, v);
    }

    /// <summary>
    /// 장부를 읽어 쓸 대답만 만듭니다 — <b>계산·저장·삭제는 여기에 없습니다</b>.
    /// </summary>
    internal static VoiceAnswer ExecuteLedger(AppDb db, VoiceIntent v)
    {
        try
        {
            return v.Intent switch
            {
                "open_page" => new(false, "폰에서는 화면을 열 수 없어요\n아래 탭(요약·미수금·재고)을 눌러 보세요"),
                "sales_total" => Total(db, v, TransactionKind.Sale),
                "purchase_total" => Total(db, v, TransactionKind.Purchase),
                "receivable" => Balance(db, v, receivable: true),
                "payable" => Balance(db, v, receivable: false),
                "stock" => Stock(db, v),
                "unsupported" => new(false, "그건 다음 단계에서 할 수 있어요\n지금은 조회만 돼요"),
                _ => new(false, v.Heard.Length > 0 ? $"\"{Short(v.Heard)}\"\n무슨 뜻인지 잘 모르겠어요" : "잘 못 알아들었어요\n다시 한 번 말해 주세요"),
            };
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        { return new(false, "장부를 읽지 못했어요\n잠시 뒤 다시 해 주세요"); }
    }

    private VoiceAnswer OpenPage(VoiceIntent v)
    {
        // The page name the server picked is preferred over the raw transcript.
        var want = Norm(v.Page.Length > 0 ? v.Page : v.Heard);
        var pages = VisiblePages();
        // ① 받아쓴 글자가 화면 이름과 같으면 그 화면.
        var hit = pages.FirstOrDefault(p => Norm(p.Label) == want);
        // ② 없으면 서로 포함하는 이름 가운데 길이가 가장 가까운 것 하나를 고릅니다.
        if (hit.Key is null)
            hit = pages.Where(p => Norm(p.Label).Contains(want, StringComparison.Ordinal) || (want.Length >= 2 && want.Contains(Norm(p.Label), StringComparison.Ordinal)))
                       .OrderBy(p => Math.Abs(p.Label.Length - want.Length)).FirstOrDefault();
        if (hit.Key is null) return new(false, $"'{Short(v.Page.Length > 0 ? v.Page : v.Heard)}' 화면을 찾지 못했어요");

        bool opened = false;
        // Execute runs on a worker thread, so opening the page goes back to the UI thread. Invoke
        // waits for it, which means opened is already set on the next line.
        _owner.Invoke(() => opened = _openPage(hit.Key));
        return opened ? new(true, $"{hit.Label} 화면을 열었어요") : new(false, $"{hit.Label} 화면을 열지 못했어요");
    }

    // ──────────────────────────── 장부 읽기

    /// <summary>기간 말은 <b>오늘</b> 기준으로 풉니다. 한 주는 월요일부터.</summary>
    internal static (DateTime From, DateTime To, string Label) Range(string period, DateTime today)
    {
        today = today.Date;
        return period switch
        {
            "yesterday" => (today.AddDays(-1), today.AddDays(-1), "어제"),
            "this_week" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today, "이번 주"),
            "this_month" => (new DateTime(today.Year, today.Month, 1), today, "이번 달"),
            "last_month" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1),
                             new DateTime(today.Year, today.Month, 1).AddDays(-1), "지난달"),
            _ => (today, today, "오늘"),
        };
    }

    private static VoiceAnswer Total(AppDb db, VoiceIntent v, TransactionKind kind)
    {
        var (from, to, label) = Range(v.Period, DateTime.Today);
        var noun = kind == TransactionKind.Sale ? "매출" : "매입";
        long? pid = null; var who = "";
        if (v.Partner.Length > 0)
        {
            // Sales prefer buyers and purchases prefer farmers. A better-scoring partner of the
            // other kind still wins.
            var p = FindPartners(db, v.Partner, kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier).FirstOrDefault();
            if (p is null) return new(false, $"'{Short(v.Partner)}' 거래처를 찾지 못했어요");
            pid = p.Id; who = p.Name + " ";
        }
        // Stretches the end to the last tick of the final day, so rows timed later than midnight
        // on that day are still counted.
        var rows = db.GetLedgerRows(kind, pid, from, to.AddDays(1).AddTicks(-1));
        var amount = rows.Sum(r => r.TotalAmount);
        return new(true, $"{who}{label} {noun} {Won(amount)}\n전표 {rows.Count}건");
    }

    private static VoiceAnswer Balance(AppDb db, VoiceIntent v, bool receivable)
    {
        var noun = receivable ? "미수금" : "미지급금";
        if (v.Partner.Length == 0) return new(false, $"어느 거래처의 {noun}인지\n거래처 이름과 함께 말해 주세요");
        var kind = receivable ? PartnerKind.Store : PartnerKind.Supplier;
        var hits = FindPartners(db, v.Partner, kind);
        if (hits.Count == 0) return new(false, $"'{Short(v.Partner)}' 거래처를 찾지 못했어요");
        var first = hits[0];
        // Only partners whose compared name equals the top hit's are summed. Prefix or containment
        // hits under other names are left out. For "삼일" matching "삼일유통" and "(주)삼일유통", both are
        // summed, but "삼일유통상사" is not.
        var same = hits.Where(p => Norm(p.Name) == Norm(first.Name)).ToList();
        var amount = same.Sum(p => db.GetOutstandingBalance(p.Id, receivable));
        var note = same.Count > 1 ? $"\n(같은 이름 {same.Count}곳을 합쳤어요)" : "";
        return new(true, $"{first.Name} {noun}\n{Won(amount)}{note}");
    }

    private static VoiceAnswer Stock(AppDb db, VoiceIntent v)
    {
        var spoken = v.Item.Length > 0 ? v.Item : v.Heard;
        if (spoken.Length == 0) return new(false, "어느 품목의 재고인지 말해 주세요");
        var want = Norm(spoken);
        var rows = db.GetStockRows("", "", false)
                     .Where(r => Norm(r.Name).Contains(want, StringComparison.Ordinal) ||
                                 (want.Length >= 2 && want.Contains(Norm(r.Name), StringComparison.Ordinal) && Norm(r.Name).Length >= 2))
                     .OrderBy(r => Norm(r.Name) == want ? 0 : 1).ThenBy(r => r.Name.Length)
                     .Take(3).ToList();
        if (rows.Count == 0) return new(false, $"'{Short(spoken)}' 품목을 찾지 못했어요");
        var lines = rows.Select(r => $"{r.Name}{(r.Spec.Length > 0 ? " " + r.Spec : "")} {Qty(r.OnHand)}{r.Unit}");
        return new(true, "재고\n" + string.Join("\n", lines));
    }

    /// <summary>
    /// 받아쓴 거래처 이름으로 장부의 거래처를 찾아, 가장 비슷한 것부터 돌려줍니다.
    ///
    /// <para>같은 점수에서는 <paramref name="prefer"/> 쪽, 그다음 거래 중인 쪽,
    /// 그다음 이름이 짧은 쪽을 먼저 고릅니다.</para>
    /// </summary>
    internal static List<Partner> FindPartners(AppDb db, string spoken, PartnerKind prefer)
    {
        var want = Norm(spoken);
        // Without this, every name would start with "" and score 1.
        if (want.Length == 0) return [];
        int Score(Partner p)
        {
            var n = Norm(p.Name);
            if (n == want) return 0;
            // Score 0 is an exact match, 1 is a prefix match either way, and 2 is containment. The
            // length of at least 2 stops a one-character partner name from matching inside any
            // longer spoken name.
            if (n.StartsWith(want, StringComparison.Ordinal) || want.StartsWith(n, StringComparison.Ordinal)) return 1;
            if (n.Contains(want, StringComparison.Ordinal) || (n.Length >= 2 && want.Contains(n, StringComparison.Ordinal)))
                return 2;
            // 9 means no match, and those partners are filtered out below.
            return 9;
        }
        return db.GetPartners(null)
                 .Select(p => (p, score: Score(p)))
                 .Where(x => x.score < 9)
                 .OrderBy(x => x.score)                                // 가장 비슷한 것
                 .ThenBy(x => x.p.Kind == prefer ? 0 : 1)              // 같은 점수면 주된 쪽
                 .ThenBy(x => x.p.IsActive ? 0 : 1)                    // 그다음 거래 중인 쪽
                 .ThenBy(x => x.p.Name.Length)                         // 그래도 이름이 같으면 짧은 쪽
                 .Select(x => x.p).ToList();
    }

    /// <summary>
    /// 이름을 비교할 때만 쓰는 모양 — '주식회사'·'(주)'·'㈜'·'농업회사법인', 공백과 문장부호를 걷어 냅니다.
    /// <b>저장한 이름은 그대로 두며</b> 비교에만 씁니다.
    /// </summary>
    internal static string Norm(string s) =>
        new string(s.Replace("주식회사", "").Replace("(주)", "").Replace("㈜", "").Replace("농업회사법인", "")
             .Where(c => !char.IsWhiteSpace(c) && c is not ('.' or ',' or '(' or ')' or '\'' or '"' or '·')).ToArray())
        .ToLowerInvariant();

    /// <summary>
    /// Whole won with thousands separators: 1234567 becomes "1,234,567원".
    /// </summary>
    private static string Won(decimal v) => v.ToString("#,0", CultureInfo.InvariantCulture) + "원";
    /// <summary>
    /// Whole quantities show no decimals ("1,200"). Fractional ones show up to two ("2.5").
    /// </summary>
    private static string Qty(decimal v) => v.ToString(v == decimal.Truncate(v) ? "#,0" : "#,0.##", CultureInfo.InvariantCulture);

    private readonly VoiceRecorder _recorder = new();
    private readonly System.Windows.Forms.Timer _maxTimer = new() { Interval = (int)(MaxSeconds * 1000) };

    public void Dispose()
    {
        _maxTimer.Stop(); _maxTimer.Dispose();
        _recorder.Dispose();
    }
}
