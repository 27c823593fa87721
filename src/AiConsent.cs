using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// AI 인식 동의 — 무료 등급 기간에 회사 서버를 거치는 AI 인식(사진·글을 Google LLC로 보냄)에 필요한
/// 개인정보 제3자 제공·국외 이전 동의. 동의·철회는 이 장부에 적고 회사 서버(/ai/consent)에도 알린다.
/// 서버에 알리지 못한 동의는 다음 시작 때 다시 보낸다. 유료 등급이면(서버가 알려 줌) 동의 없이 쓴다.
/// </summary>
internal static class AiConsent
{
    internal const string Version = "ai-consent-2026-01";
    private const string GrantedKey = "ai.consent.granted_at";
    private const string WithdrawnKey = "ai.consent.withdrawn_at";
    private const string RequiredKey = "ai.consent.required";
    private const string PendingKey = "ai.consent.pending";

    /// <summary>동의 상태가 바뀌면(어느 스레드에서든) 알린다.</summary>
    internal static event Action? Changed;

    private const string Text =
        "AI 인식 동의 (개인정보 제3자 제공·국외 이전)\n\n" +
        "· 제공받는 자: Google LLC (미국)\n" +
        "· 제공 항목: AI 인식을 누른 사진·문서·글에 담긴 거래처명·상호·사업자번호·연락처·품목·금액 등\n" +
        "· 목적: 사진·글의 글자와 표를 읽어 장부 입력을 돕기 위함\n" +
        "· 이전 방법: 회사 서버를 거쳐 인식할 때마다 암호화된 통신으로 전송\n" +
        "· 보유·이용 기간: 인식 처리 후 지체 없이 파기(Google의 처리 기준에 따름)\n" +
        "· 동의를 거부할 수 있으며, 거부하면 회사 서버를 거치는 AI 인식(AI스캔·AI 입력함·텔레그램 사진·폰 사진 판독)을 쓸 수 없습니다. " +
        "자기 Gemini API 키를 쓰면 회사 서버를 거치지 않습니다.\n" +
        "· 동의는 [환경설정 > AI / OCR]에서 언제든 철회할 수 있습니다.";

    /// <summary>이 장부가 동의가 필요한 등급(무료 등급)인지. 서버가 알려 주기 전에는 필요하다고 본다.</summary>
    internal static bool Required(AppDb db) => db.GetSetting(RequiredKey, "1") != "0";

    internal static bool Granted(AppDb db) =>
        db.GetSetting(GrantedKey, "").Length > 0 && db.GetSetting(WithdrawnKey, "").Length == 0;

    /// <summary>동의가 있어야 하는데 없는지. baaMode면 자기 Gemini API 키가 있을 때 필요 없다고 본다.</summary>
    internal static bool Missing(AppDb db, bool baaMode = true) =>
        Required(db) && !Granted(db) && !(baaMode && db.GetSetting("gemini.api_key", "").Trim().Length > 0);

    internal static string StatusText(AppDb db)
    {
        if (Granted(db)) return "동의함 (" + db.GetSetting(GrantedKey, "") + ")";
        if (!Required(db)) return "유료 등급 — 동의 없이 AI 인식을 씁니다";
        var withdrawn = db.GetSetting(WithdrawnKey, "");
        return withdrawn.Length > 0 ? "동의 철회함 (" + withdrawn + ")" : "아직 동의하지 않았습니다";
    }

    /// <summary>동의가 빠졌으면 동의 창을 띄운다. 쓸 수 있으면 true.</summary>
    internal static bool EnsureInteractive(IWin32Window? owner, AppDb db, bool baaMode = true) =>
        !Missing(db, baaMode) || ShowDialog(owner, db);

    /// <summary>동의문을 보여 주고 [동의]를 누르면 기록한다. 동의했으면 true.</summary>
    internal static bool ShowDialog(IWin32Window? owner, AppDb db)
    {
        using var form = new Form
        {
            Text = "AI 인식 동의", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(560, 400), ShowInTaskbar = false,
        };
        var body = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            Text = Text.Replace("\n", Environment.NewLine), Font = new Font("맑은 고딕", 10f), BackColor = Color.White,
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8) };
        var cancel = new Button { Text = "동의하지 않음", DialogResult = DialogResult.Cancel, AutoSize = true };
        var agree = new Button { Text = "동의", DialogResult = DialogResult.OK, AutoSize = true };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(agree);
        form.Controls.Add(body);
        form.Controls.Add(buttons);
        form.AcceptButton = agree;
        form.CancelButton = cancel;
        if (form.ShowDialog(owner) != DialogResult.OK) return false;
        Grant(db);
        return true;
    }

    /// <summary>동의를 기록하고 서버에 알린다(알리지 못하면 다음 시작 때 다시).</summary>
    internal static void Grant(AppDb db)
    {
        db.SaveSetting(GrantedKey, Now());
        db.SaveSetting(WithdrawnKey, "");
        db.SaveSetting(PendingKey, "1");
        db.LogActivity("시스템", "AI 인식 동의", "AI 인식 동의(" + Version + ")");
        Changed?.Invoke();
        _ = SendPendingAsync(db);
    }

    internal static bool Confirm(IWin32Window? owner, string question) =>
        MessageBox.Show(owner, question, "AI 인식 동의", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>철회를 이 장부에 적고 서버에 알린다. (서버에 알렸는지, 안내 문구)</summary>
    internal static async Task<(bool Notified, string Message)> WithdrawAsync(AppDb db)
    {
        db.SaveSetting(WithdrawnKey, Now());
        db.SaveSetting(PendingKey, "");
        Changed?.Invoke();
        try
        {
            using var reply = await PhoneLink.PostAsync(db, "/ai/consent", new { agree = false, version = Version }, 15).ConfigureAwait(false);
            return (true, "동의를 철회했고 회사 서버에도 기록했습니다.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, "이 PC에서는 철회했지만 회사 서버에 알리지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>서버가 동의 없음(ai_consent_required)으로 거절한 것인지.</summary>
    internal static bool IsRefusal(string? detail) =>
        string.Equals((detail ?? "").Trim(), "ai_consent_required", StringComparison.Ordinal);

    /// <summary>서버가 동의 없음으로 거절했으면 이 장부의 동의도 없는 것으로 돌린다 — 다음 AI 기능에서 동의 창이 열린다.</summary>
    internal static void OnServerRefused(AppDb db)
    {
        db.SaveSetting(RequiredKey, "1");
        db.SaveSetting(GrantedKey, "");
        Changed?.Invoke();
    }

    /// <summary>서버의 등급 응답(ai_consent_required: 참·거짓)을 반영한다.</summary>
    internal static void ApplyServerStatus(AppDb db, JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ai_consent_required", out var v)
            || v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return;
        var value = v.ValueKind == JsonValueKind.True ? "1" : "0";
        if (db.GetSetting(RequiredKey, "1") == value) return;
        db.SaveSetting(RequiredKey, value);
        Changed?.Invoke();
    }

    /// <summary>시작할 때 — 서버에 아직 알리지 못한 동의를 다시 보낸다.</summary>
    internal static void ResendOnStart(AppDb db)
    {
        if (db.GetSetting(PendingKey, "") == "1" && Granted(db)) _ = SendPendingAsync(db);
    }

    private static async Task SendPendingAsync(AppDb db)
    {
        try
        {
            using var reply = await PhoneLink.PostAsync(db, "/ai/consent",
                new { agree = true, version = Version, agreed_at = db.GetSetting(GrantedKey, "") }, 15).ConfigureAwait(false);
            db.SaveSetting(PendingKey, "");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // Left pending; ResendOnStart tries again on the next start.
        }
    }

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
