/*
 * Settings group box that shows whether AI-recognition consent is granted, opens the consent
 * dialog, and withdraws consent after a confirmation prompt. Status text and colour come from
 * AiConsent and are refreshed after each button action and whenever AiConsent raises Changed.
 * Withdrawal awaits AiConsent, logs the outcome to the database, and reports either a
 * server-recorded or a this-PC-only withdrawal.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 설정에 붙이는 'AI 인식 동의' 패널 — 동의 내용 보기(동의하기)와 동의 철회. AiConsent 로직에 기대어 보여줄 뿐.
/// </summary>
internal sealed class AiConsentSettingsBox : GroupBox
{
    private readonly AppDb _db;
    /// <summary>
    /// A maximum width of 820 with height 0 makes the auto-sized label wrap at 820 pixels and grow
    /// downward.
    /// </summary>
    private readonly Label _status = new()
    {
        AutoSize = true, MaximumSize = new Size(820, 0), Margin = new Padding(0, 2, 0, 6),
        Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
    };
    private readonly Label _result = new()
    {
        AutoSize = true, MaximumSize = new Size(820, 0), Margin = new Padding(0, 4, 0, 0),
    };
    private readonly Button _view = UiHelpers.SoftButton("동의 내용 보기 / 동의하기");
    private readonly Button _withdraw = UiHelpers.SoftButton("동의 철회");

    public AiConsentSettingsBox(AppDb db)
    {
        _db = db;
        Text = " AI 인식 동의 (무료 등급 기간) ";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;
        Padding = new Padding(14, 8, 14, 12);

        var box = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        box.Controls.Add(_status);
        box.Controls.Add(new Label
        {
            Text = "회사 서버를 거치는 AI 인식은 무료 등급 기간에 Google LLC(미국)로의 개인정보 제3자 제공·국외 이전 동의가 필요합니다. 자기 Gemini API 키를 쓰면 회사 서버를 거치지 않아 필요 없습니다(폰 사진 판독은 늘 회사 서버를 거칩니다). 동의는 언제든 철회할 수 있습니다.",
            AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = UiTheme.TextMuted,
            Margin = new Padding(0, 0, 0, 6),
        });
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _withdraw.Margin = new Padding(8, 0, 0, 0);
        row.Controls.Add(_view);
        row.Controls.Add(_withdraw);
        box.Controls.Add(row);
        box.Controls.Add(_result);
        Controls.Add(box);

        _view.Click += (_, _) => View();
        _withdraw.Click += async (_, _) => await WithdrawAsync();
        AiConsent.Changed += OnChanged;
        // Unsubscribing here stops the static Changed event from keeping this box alive and
        // calling into a disposed control.
        Disposed += (_, _) => AiConsent.Changed -= OnChanged;
        ShowStatus();
    }

    private void ShowStatus()
    {
        if (IsDisposed) return;
        bool ok = AiConsent.Granted(_db);
        _status.Text = (ok ? "✔ " : "• ") + AiConsent.StatusText(_db);
        _status.ForeColor = ok ? Color.FromArgb(21, 128, 61) : UiTheme.TextStrong; // #15803D(녹) / 본문
    }

    private void View()
    {
        // The result line is set only when the dialog returns true, but the status is refreshed
        // either way.
        if (AiConsent.ShowDialog(FindForm(), _db))
        {
            _result.ForeColor = Color.FromArgb(21, 128, 61); // 녹
            _result.Text = "✔ AI 인식 동의를 기록했습니다.";
        }
        ShowStatus();
    }

    private async Task WithdrawAsync()
    {
        // Consent not being required counts as the paid tier. This only changes the confirmation
        // wording, and withdrawal proceeds the same way.
        bool paidTier = !AiConsent.Required(_db);
        if (!AiConsent.Confirm(FindForm(),
                "AI 인식 동의(개인정보 제3자 제공·국외 이전, Google LLC)를 철회할까요?\n\n" +
                (paidTier
                    ? "지금은 유료 등급이라 Google에 제3자 제공을 하지 않으므로, 철회해도 AI 인식은 그대로 쓸 수 있습니다. 동의 기록에 철회 시각을 남깁니다. "
                    : "철회하면 그때부터 이 매장의 사진·글을 회사 서버를 통해 Google에 보내지 않으며, 회사 서버를 거치는 AI 인식(AI스캔·AI 입력함·텔레그램 사진·폰 사진 판독)은 쓸 수 없습니다. ") +
                "철회 전에 이미 제공된 정보는 동의문의 보유·이용 기간 기준에 따라 처리됩니다."))
            return;

        // This prevents a second withdrawal while the first is awaited. The finally block
        // re-enables the button even if WithdrawAsync throws.
        _withdraw.Enabled = false;
        try
        {
            var (notified, msg) = await AiConsent.WithdrawAsync(_db);
            // A log entry is written whether or not the server was notified. Its detail text
            // records which case happened.
            _db.LogActivity("시스템", "AI 인식 동의 철회", notified ? "AI 인식 동의 철회(서버 기록)" : "AI 인식 동의 철회(이 PC만, 서버 알림 실패)");
            // The box can be disposed during the await, so the labels are updated only if it still
            // exists.
            if (!IsDisposed)
            {
                _result.ForeColor = notified ? Color.FromArgb(21, 128, 61) : Color.FromArgb(180, 83, 9);
                _result.Text = (notified ? "✔ " : "⚠ ") + msg;
            }
        }
        finally
        {
            if (!IsDisposed) { _withdraw.Enabled = true; ShowStatus(); }
        }
    }

    /// <summary>
    /// BeginInvoke posts ShowStatus to the control's own thread and needs a window handle, which is
    /// why it is skipped before the handle is created.
    /// </summary>
    private void OnChanged() { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)ShowStatus); }

    // 회귀 테스트용
    internal string StatusForTest => _status.Text;
    internal string ResultForTest => _result.Text;
    /// <summary>
    /// This runs the full withdrawal path, including the Confirm prompt.
    /// </summary>
    internal Task WithdrawForTest() => WithdrawAsync();
    internal void ViewForTest() => View();
}
