/*
 * Shows a modal dialog that lets the admin reset this PC's admin password with an 8-digit one-time
 * code that support reads out by phone. Clicking save runs TryOkAsync, which calls the static
 * ResetAsync. ResetAsync normalizes the code and checks the password rules locally. It then posts
 * the license serial, the machine fingerprint and the code to "/lic/pw-reset", and sets the
 * password and logs the change only when the server accepts. Every failure comes back as a
 * user-facing string that the dialog shows in its error label; null means success and closes the
 * dialog with OK.
 */
using System.Text.Json;
using Button = System.Windows.Forms.Button;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.Forms.MessageBox;

namespace JalvaTec;

/// <summary>관리자 전용: 고객센터가 전화로 알려 준 8자리 코드 + 새 관리자 비번.</summary>
internal sealed class PasswordResetCodeDialog : FitDialogForm
{
    internal const string Explain = "바로장부 고객센터(운영자)에 전화하시면 1회용 초기화 코드를 알려 드립니다. " +
        "코드는 30분 안에 한 번만 쓸 수 있습니다.";

    internal const string NetworkMessage = "인터넷 연결을 확인해 주세요.";
    internal const string BadCodeMessage = "코드가 맞지 않습니다. 다시 확인해 주세요.";
    internal const string LockedMessage = "여러 번 틀려 이 코드는 쓸 수 없게 되었습니다. 고객센터에 새 코드를 요청해 주세요.";

    private readonly AppDb _db;
    /// <summary>
    /// MaxLength 12 leaves room for a hyphen and spaces around the 8 digits; NormalizeCode does the
    /// real format check.
    /// </summary>
    private readonly System.Windows.Forms.TextBox _code = new() { Width = 200, PlaceholderText = "1234-5678", ImeMode = System.Windows.Forms.ImeMode.Disable, MaxLength = 12 };
    private readonly System.Windows.Forms.TextBox _password = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly System.Windows.Forms.TextBox _confirm = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly System.Windows.Forms.Label _error = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.Danger, Visible = false, MaximumSize = new(340, 0) };
    private readonly Button _ok;

    /// <summary>검증용 오버라이드: 서버 호출을 대체한다(실제 HTTP 없이 결과를 만든다).</summary>
    internal static Func<string, Dictionary<string, object?>, Task<(int Status, string Body)>>? PostForTest;

    internal PasswordResetCodeDialog(AppDb db)
    {
        _db = db;
        Text = "비밀번호를 잊었어요";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        ScaleLayoutWithDpi = true;
        var top = new StandardIconLabel { Text = Explain + "\n코드와 새 비밀번호를 넣어 주세요(인터넷 연결 필요).", Location = new(20, 16), AutoSize = true, MaximumSize = new(360, 0) };
        Controls.Add(top);
        // y stacks the rows downward from the explanation label's wrapped height, measured at the
        // same 360-pixel width it wraps to, so longer text pushes the fields down.
        int y = top.Top + top.GetPreferredSize(new(360, 0)).Height + 14;
        Controls.Add(new StandardIconLabel { Text = "초기화 코드", Location = new(20, y + 4), AutoSize = true });
        _code.Location = new(140, y); Controls.Add(_code);
        y += 36;
        Controls.Add(new StandardIconLabel { Text = "새 비밀번호", Location = new(20, y + 4), AutoSize = true });
        _password.Location = new(140, y); Controls.Add(_password);
        y += 36;
        Controls.Add(new StandardIconLabel { Text = "새 비밀번호 확인", Location = new(20, y + 4), AutoSize = true });
        _confirm.Location = new(140, y); Controls.Add(_confirm);
        y += 34;
        _error.Location = new(20, y); Controls.Add(_error);
        y += 44;
        _ok = UiHelpers.PrimaryButton("저장");
        _ok.Location = new(140, y);
        // AcceptButton points at this button, so pressing Enter reaches the same handler.
        _ok.Click += async (_, _) => await TryOkAsync();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new(250, y);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new System.Windows.Forms.Control[] { _ok, cancel });
        AcceptButton = _ok;
        CancelButton = cancel;
        ClientSize = new(400, y + 50);
        Shown += (_, _) => _code.Focus();
    }

    private async Task TryOkAsync()
    {
        // The button stays disabled until the finally block runs, so repeated clicks or Enter
        // cannot start a second server request while one is still pending.
        _ok.Enabled = false;
        UseWaitCursor = true;
        string? error;
        try { error = await ResetAsync(_db, _code.Text, _password.Text, _confirm.Text); }
        finally { UseWaitCursor = false; _ok.Enabled = true; }
        if (error is not null)
        {
            _error.Text = error;
            _error.Visible = true;
            return;
        }
        MessageBox.Show(this, "관리자 비밀번호를 새로 정했습니다.\n앞으로는 새 비밀번호를 쓰세요.", Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        // Setting DialogResult closes the modal form; this is the only path on which Open returns
        // true.
        DialogResult = DialogResult.OK;
    }

    /// <summary>코드 칸 입력을 숫자 8자리로 — 숫자가 아닌 문자는 없어야 한다(공백·하이픈만 허용).</summary>
    internal static string? NormalizeCode(string text)
    {
        var trimmed = text.Trim();
        // For example, " 1234-5678 " trims to "1234-5678", passes this check and yields
        // "12345678". "1234-567a" returns null at the letter, and "1234 567" passes this check but
        // has only 7 digits, so it also returns null.
        if (trimmed.Any(c => !char.IsAsciiDigit(c) && c is not ('-' or ' '))) return null;
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 8 ? digits : null;
    }

    /// <summary>
    /// 코드를 서버에 보내 맞추고, 맞으면 이 PC 관리자 비밀번호를 새로 정한다.
    /// </summary>
    internal static async Task<string?> ResetAsync(AppDb db, string codeText, string password, string confirm)
    {
        var code = NormalizeCode(codeText);
        if (code is null) return "초기화 코드는 숫자 8자리입니다(예: 1234-5678).";
        var account = UserService.AdminAccount(db);
        // 비밀번호 규칙을 먼저 검사한다(서버를 부르지 않아야 정해진 시도 횟수를 안 쓴다).
        var rule = UserService.ValidateNewPassword(account, password, confirm);
        if (rule is not null) return rule;
        var body = new Dictionary<string, object?>
        {
            ["serial"] = db.GetSetting("license.key", "").Trim(),
            ["fingerprint"] = MachineIdentity.Code(db),
            ["code"] = code,
        };
        int status;
        string text;
        // Any exception from either the test hook or the real client, including a timeout, is
        // reported only as NetworkMessage.
        try
        {
            (status, text) = PostForTest is { } f
                ? await f("/lic/pw-reset", body)
                : await LicenseClient.PostJsonAsync(db, "/lic/pw-reset", body, 12);
        }
        catch (Exception)
        {
            return NetworkMessage;
        }
        // Success needs both a 200 status and an "ok": true body; a 200 without it goes to
        // Describe and gets the generic message that shows the number 200.
        if (status != 200 || !IsOk(text)) return Describe(status, text);
        // The local password changes only after the server has accepted the code, and this call
        // can still fail on its own, for example in the account lookup.
        var setError = UserService.SetPassword(db, account, password, confirm, "관리자");
        if (setError is not null) return setError;
        db.LogActivity("시스템", "비밀번호 재설정(초기화 코드)",
            "고객센터 초기화 코드로 '" + account + "' 관리자 비밀번호를 다시 정함");
        return null;
    }

    private static bool IsOk(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only the JSON literal true counts, so "ok": "true" or 1 gives false, and an
            // unparsable body gives false instead of throwing.
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("ok", out var o)
                && o.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    private static string Detail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A missing, non-string or unparsable detail yields "", which Describe's 403 branch
            // maps to the generic contact-support text.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
                return d.GetString() ?? "";
        }
        catch (JsonException)
        {
        }
        return "";
    }

    /// <summary>
    /// HTTP 상태 + 서버 사유 코드를 사용자 문구로 바꾼다.
    /// </summary>
    internal static string Describe(int status, string body)
    {
        var detail = Detail(body);
        // For example, 403 with {"detail":"locked"} gives LockedMessage, 403 with no detail gives
        // the generic text, and 500 falls through to the message that shows 500.
        return status switch
        {
            403 => detail switch
            {
                "bad_code" => BadCodeMessage,
                "locked" => LockedMessage,
                "expired" => "코드를 받은 지 30분이 지나 쓸 수 없습니다. 고객센터에 새 코드를 요청해 주세요.",
                "used" => "이미 한 번 쓴 코드입니다. 고객센터에 새 코드를 요청해 주세요.",
                "no_code" => "이 PC에 발급된 초기화 코드가 없습니다. 고객센터에 새 코드를 요청해 주세요.",
                "not_activated" => "이 PC가 바로장부 서버에 등록되어 있지 않아 초기화할 수 없습니다. 고객센터에 문의해 주세요.",
                _ => "초기화하지 못했습니다. 고객센터에 문의해 주세요.",
            },
            429 => "짧은 시간에 너무 여러 번 시도했습니다. 잠시 후 다시 해 주세요.",
            400 => "코드를 다시 확인해 주세요(숫자 8자리).",
            _ => $"초기화하지 못했습니다(서버 응답 {status}). 잠시 후 다시 해 주세요.",
        };
    }

    /// <summary>닫는 순간 초기화가 끝나 있으면 true.</summary>
    public static bool Open(System.Windows.Forms.IWin32Window owner, AppDb db)
    {
        // The using disposes the form after ShowDialog returns; Cancel or closing the window
        // yields false.
        using var form = new PasswordResetCodeDialog(db);
        return form.ShowDialog(owner) == DialogResult.OK;
    }
}
