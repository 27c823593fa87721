/*
 * Two modal dialogs guard reporting to the distribution-history site, and both read lock state
 * from PassSiteCredentials through the same AppDb. PassAccountDialog loads the saved ID, password,
 * auto-login flag and whether a PIN exists. On save it validates any new PIN, writes the PIN,
 * credentials and the "pass.auto_login" setting, then reads the password back to detect an
 * encryption failure. PassUploadConfirmDialog shows the reports about to be sent. It returns OK
 * only when no PIN is set or the PIN matches, and three misses disable it and cancel after a short
 * delay. Callers act on DialogResult.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

// 유통이력 사이트 로그인 정보.
// 비밀번호는 settings 에 평문으로 안 두고 PassSiteCredentials 에서 Windows 계정으로 암호화해 보관.
// ⚠ 공인인증서 로그인은 자동화하지 않는다.

// 계정·신고 잠금(PIN)을 한곳에서 다루는 설정 창. 업로드 직전·신고 화면 직전 게이트는 이 값들을 읽는다.
internal sealed class PassAccountDialog : FitDialogForm
{
    /// <summary>
    /// The same store is read in the constructor and written by SaveAndClose and the delete button,
    /// so both dialogs see each other's changes.
    /// </summary>
    private readonly AppDb _db;
    private readonly TextBox _id = new() { Dock = DockStyle.Fill };
    private readonly TextBox _pw = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
    private readonly CheckBox _show = new() { Text = "비밀번호 보기", AutoSize = true };
    private readonly CheckBox _auto = new() { Text = "창이 열리면 자동으로 로그인", AutoSize = true };
    // 신고 승인 PIN 4~8자리
    private readonly TextBox _pin = new() { Dock = DockStyle.Fill, MaxLength = 8, UseSystemPasswordChar = true };
    /// <summary>
    /// Shows whether a PIN existed when the dialog opened; it is set once in the constructor and
    /// not refreshed after the delete button or a save.
    /// </summary>
    private readonly Label _pinState = new StandardIconLabel
    {
        Dock = DockStyle.Fill,
        AutoSize = false,
        Font = new Font("맑은 고딕", 8.5F),
        TextAlign = ContentAlignment.MiddleLeft
    };
    /// <summary>
    /// Snapshot of HasPin at construction. SaveAndClose uses it to tell "empty box, no lock" (write
    /// nothing) from "empty box, lock on" (ask before removing it).
    /// </summary>
    private bool _pinLocked;

    public PassAccountDialog(AppDb db)
    {
        _db = db;
        Text = "유통이력 사이트 계정";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(560, 430);

        // Column 0 is a fixed 90px label column and column 1 takes the rest; rows 0–9 are filled
        // by the Add calls below and sized by the RowStyles further down.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(16)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(table);

        table.Controls.Add(new StandardIconLabel { Text = "아이디", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        table.Controls.Add(_id, 1, 0);
        table.Controls.Add(new StandardIconLabel { Text = "비밀번호", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        table.Controls.Add(_pw, 1, 1);
        table.Controls.Add(_show, 1, 2);
        table.Controls.Add(_auto, 1, 3);
        table.Controls.Add(new StandardIconLabel
        {
            Text = "· 이 PC의 Windows 계정으로 암호화해 저장 (다른 PC로 옮기면 안 풀림)\n" +
                   "· 비밀번호는 화면 밖(기록·서버)으로 나가지 않습니다\n" +
                   "· 공인인증서 로그인은 자동화되지 않습니다",
            Dock = DockStyle.Fill,
            AutoSize = false,
            ForeColor = UiTheme.TextMuted,
            Font = new Font("맑은 고딕", 8.5F)
        }, 1, 4);

        table.Controls.Add(new StandardIconLabel
        {
            Text = "신고 잠금",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("맑은 고딕", 9F, FontStyle.Bold),
            ForeColor = UiTheme.DangerDark
        }, 0, 5);
        table.Controls.Add(new StandardIconLabel
        {
            Text = "신고 승인 PIN (4~8자리 숫자)",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("맑은 고딕", 9F, FontStyle.Bold)
        }, 1, 5);
        table.Controls.Add(_pin, 1, 6);
        table.Controls.Add(_pinState, 1, 7);
        table.Controls.Add(new StandardIconLabel
        {
            Text = "· 사이트 일괄등록 화면으로 넘어갈 때 이 번호를 물어봅니다\n" +
                   "· 정부 신고는 취소가 안 되므로, 익숙해지기 전까지 꼭 걸어두세요\n" +
                   "· 비워 두고 저장하면 잠금이 풀립니다 (양수내역 받기·조회는 PIN 없이 됩니다)",
            Dock = DockStyle.Fill,
            AutoSize = false,
            ForeColor = UiTheme.TextMuted,
            Font = new Font("맑은 고딕", 8.5F)
        }, 1, 8);

        // Styles are applied in row order, so these ten entries must stay aligned with rows 0–9;
        // the final Percent row gives the button row whatever height is left.
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft
        };
        var save = UiHelpers.PrimaryButton("저장");
        save.Click += (_, _) => SaveAndClose();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var clear = UiHelpers.SoftButton("저장된 계정 삭제");
        // Deletes the stored credentials immediately, without Save. Only the ID and password boxes
        // are blanked; the auto-login checkbox, PIN box and lock label keep what they show.
        clear.Click += (_, _) =>
        {
            PassSiteCredentials.Clear(_db);
            _id.Text = "";
            _pw.Text = "";
            MessageBox.Show(this, "저장된 계정을 삭제했습니다.", "계정");
        };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(clear);
        table.Controls.Add(buttons, 1, 9);

        // Enter runs SaveAndClose and Esc cancels; the PIN TextBox is single-line, so Enter in it
        // also saves.
        AcceptButton = save;
        CancelButton = cancel;
        _show.CheckedChanged += (_, _) => _pw.UseSystemPasswordChar = !_show.Checked;

        // Values load after the handlers are wired. The PIN box is deliberately not filled,
        // because a stored PIN is only checked, never shown.
        _id.Text = PassSiteCredentials.LoadId(db);
        _pw.Text = PassSiteCredentials.LoadPassword(db);
        _auto.Checked = PassSiteCredentials.AutoLoginEnabled(db);
        _pinLocked = PassSiteCredentials.HasPin(db);
        _pinState.Text = _pinLocked
            ? "🔒 잠금 켜짐 — 바꾸려면 새 번호를 넣고 저장 (그대로 두면 유지)"
            : "🔓 잠금 꺼짐 — 지금은 PIN 없이 일괄등록 화면으로 넘어갑니다";
        _pinState.ForeColor = _pinLocked ? UiTheme.Success : UiTheme.Warning;
        // PIN 칸은 "새 번호"를 입력하는 곳이라 비우고 시작한다.
    }

    /// <summary>
    /// Order matters: the PIN is validated first, so a bad PIN returns before anything is written.
    /// Then the PIN, credentials and auto-login flag are saved, and the password is read back to
    /// confirm it was stored.
    /// </summary>
    private void SaveAndClose()
    {
        // PIN: 4~8자리 숫자만 받는다. 비워 두면 잠금을 끈다(확인을 거친다).
        var pin = _pin.Text.Trim();
        if (pin.Length > 0)
        {
            // MaxLength = 8 already caps the upper bound, so only the minimum and the digit rule
            // are checked here. "123" and "12a4" are rejected; "0000" and "12345678" pass.
            if (pin.Length < 4 || !pin.All(char.IsDigit))
            {
                MessageBox.Show(this, "신고 승인 PIN은 숫자 4~8자리로 넣어주세요.", "신고 잠금",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _pin.Focus();
                return;
            }
        }
        // A valid non-empty PIN always replaces the stored one. An empty box with no existing lock
        // falls through both branches and leaves PIN state untouched.
        if (pin.Length > 0)
        {
            PassSiteCredentials.SavePin(_db, pin);
        }
        else if (_pinLocked)
        {
            // Yes removes the lock by saving an empty PIN. No keeps the current PIN. In both cases
            // the dialog continues and saves the ID, password and auto-login flag.
            var off = MessageBox.Show(this, "PIN 칸이 비어 있습니다.\n\n[예] 잠금을 풀겠습니다 (PIN 없이 일괄등록 화면으로 넘어감)\n[아니오] 지금 PIN을 그대로 유지",
                "신고 잠금", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (off == DialogResult.Yes) PassSiteCredentials.SavePin(_db, "");
        }

        // Runs on every successful save, even with both boxes empty.
        PassSiteCredentials.Save(_db, _id.Text, _pw.Text);
        _db.SaveSetting("pass.auto_login", _auto.Checked ? "1" : "0");
        // Reading back is how a failed encryption shows up. A non-empty entry that loads as ""
        // means only the ID was kept, which is what the message tells the user.
        if (_pw.Text.Length > 0 && PassSiteCredentials.LoadPassword(_db).Length == 0)
        {
            MessageBox.Show(this, "이 PC에서는 비밀번호를 안전하게 저장할 수 없어 아이디만 저장했습니다.\n로그인 시 비밀번호는 직접 입력해 주세요.",
                "계정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Setting DialogResult closes the modal dialog with OK.
        DialogResult = DialogResult.OK;
    }
}

// ⚠ 일괄등록 화면을 여는 최종 단계 — 정부 신고는 취소가 안 되므로 한 번 더 막는다.
//   확인을 누르면 DialogResult = OK 이다.
internal sealed class PassUploadConfirmDialog : FitDialogForm
{
    /// <summary>
    /// Wrong entries allowed per dialog instance before it disables itself and closes.
    /// </summary>
    private const int MaxTries = 3;
    private readonly AppDb _db;
    private readonly TextBox _pin = new()
    {
        Dock = DockStyle.Fill,
        UseSystemPasswordChar = true,
        MaxLength = 8,
        Font = new Font("맑은 고딕", 14F),
        TextAlign = HorizontalAlignment.Center
    };
    private readonly Label _pinMsg = new StandardIconLabel
    {
        Dock = DockStyle.Fill,
        Font = new Font("맑은 고딕", 9F),
        TextAlign = ContentAlignment.TopCenter,
        ForeColor = UiTheme.DangerDark
    };
    private readonly Button _go;
    /// <summary>
    /// Counts failed attempts for this instance only; it is not stored, so opening a new dialog
    /// starts again at zero.
    /// </summary>
    private int _tries;

    /// <summary>
    /// filePath and reports are only displayed here; the dialog sends nothing and just reports OK
    /// or Cancel.
    /// </summary>
    public PassUploadConfirmDialog(AppDb db, string filePath, IReadOnlyList<PassReport> reports)
    {
        _db = db;
        Text = "신고 올리기 — 확인";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 470);
        BackColor = Color.White;

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));   // 경고
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 118F));  // 요약
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));   // 목록
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));   // PIN
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));   // PIN 메시지
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));   // 버튼
        Controls.Add(table);

        // ── ① 경고 ──
        var warn = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(254, 242, 242) };
        warn.Controls.Add(new StandardIconLabel
        {
            Dock = DockStyle.Fill,
            Text = "  ⚠  지금부터는 정부에 실제로 신고하는 단계입니다\n      한 번 올라가면 프로그램에서 취소할 수 없습니다 (사이트 정정요청으로만 정정)",
            Font = new Font("맑은 고딕", 10F, FontStyle.Bold),
            ForeColor = UiTheme.DangerDark,
            TextAlign = ContentAlignment.MiddleLeft
        });
        table.Controls.Add(warn, 0, 0);

        // ── ② 요약 ──
        var total = reports.Sum(r => r.TotalKg);
        // Blank dates are dropped and the rest sorted as strings, so dates[0] and dates[^1] are
        // the first and last in that order.
        var dates = reports.Select(r => r.SaleDate).Where(d => d.Length > 0).Order().ToList();
        // No dates gives "-", one distinct date shows it once, and differing dates show "first ~
        // last".
        var dateText = dates.Count == 0 ? "-" : dates[0] == dates[^1] ? dates[0] : $"{dates[0]} ~ {dates[^1]}";
        table.Controls.Add(new StandardIconLabel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(18, 8, 12, 0),
            Font = new Font("맑은 고딕", 10F),
            TextAlign = ContentAlignment.TopLeft,
            Text =
                $"올라갈 신고\u2003{reports.Count}건 · 합계 {total:#,0.##}kg\n" +
                $"거래일자\u2003\u2003{dateText}\n" +
                $"파일\u2003\u2003\u2003{Path.GetFileName(filePath)}\n" +
                $"보관 위치\u2003{Path.GetDirectoryName(filePath)}"
        }, 0, 1);

        // ── ③ 목록 (보내는 신고를 한 번 훑어볼 수 있게) ──
        var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 9F), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        // The list is sorted by sale date, then partner name; a blank partner shows a placeholder
        // so the row isn't misaligned.
        foreach (var r in reports.OrderBy(r => r.SaleDate).ThenBy(r => r.PartnerName))
        {
            var partner = r.PartnerName.Length > 0 ? r.PartnerName : "(거래처 없음)";
            // The #,0.## format drops trailing zeros: 1234.5 shows as "1,234.5" and 1000 as
            // "1,000".
            list.Items.Add($"{r.SaleDate}   {partner}   [{r.TradeType}]   {r.ItemName} {r.Origin}   {r.TotalKg:#,0.##}kg");
        }
        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 4, 18, 8) };
        listHost.Controls.Add(list);
        table.Controls.Add(listHost, 0, 2);

        // ── ④ PIN + 버튼 ──
        var pinRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18, 8, 18, 0) };
        pinRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
        pinRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        pinRow.Controls.Add(new StandardIconLabel
        {
            Dock = DockStyle.Fill,
            Text = "🔒 신고 승인 PIN",
            Font = new Font("맑은 고딕", 10F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        pinRow.Controls.Add(_pin, 1, 0);
        table.Controls.Add(pinRow, 0, 3);
        table.Controls.Add(_pinMsg, 0, 4);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 4, 18, 0)
        };
        // Kept as a field because TryGo disables it after the last failed try.
        _go = UiHelpers.PrimaryButton("일괄등록 화면 열기");
        _go.BackColor = UiTheme.DangerDark;
        _go.Click += (_, _) => TryGo();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(_go);
        buttons.Controls.Add(cancel);
        table.Controls.Add(buttons, 0, 5);
        AcceptButton = _go;
        CancelButton = cancel;

        // 잠금이 꺼져 있으면 PIN 칸을 비활성화한다
        if (!PassSiteCredentials.HasPin(db))
        {
            // With no PIN set, the box is disabled and TryGo returns OK straight away.
            _pin.Enabled = false;
            _pin.Text = "";
            _pinMsg.Text = "🔓 신고 잠금이 꺼져 있습니다 — ⚙ 계정 설정에서 PIN을 걸어두시길 권합니다.";
            _pinMsg.ForeColor = UiTheme.Warning;
        }
        else
        {
            _pinMsg.Text = $"⚙ 계정 설정에서 정한 번호를 넣어주세요 ({MaxTries}번 틀리면 닫힙니다)";
            _pinMsg.ForeColor = UiTheme.TextMuted;
        }
        // Focus is set on Shown because the form must be visible first; when the box is disabled
        // the call has no effect.
        Shown += (_, _) => _pin.Focus();
    }

    /// <summary>
    /// HasPin is checked again at click time instead of relying on the constructor's result, so the
    /// gate follows the stored state.
    /// </summary>
    private void TryGo()
    {
        if (!PassSiteCredentials.HasPin(_db))
        {
            DialogResult = DialogResult.OK;
            return;
        }
        if (PassSiteCredentials.VerifyPin(_db, _pin.Text))
        {
            DialogResult = DialogResult.OK;
            return;
        }

        // The box is cleared after every miss so the next try starts empty.
        _tries++;
        _pin.Text = "";
        _pin.Focus();
        // Trace: the 1st miss shows "2 more", the 2nd "1 more", and the 3rd reaches this branch
        // and locks the form.
        if (_tries >= MaxTries)
        {
            _pinMsg.Text = $"PIN이 {MaxTries}번 틀려 닫습니다 — 잊으셨으면 ⚙ 계정 설정에서 새로 정하세요.";
            _pinMsg.ForeColor = UiTheme.DangerDark;
            _go.Enabled = false;
            _pin.Enabled = false;
            // 잠깐 보여 준 뒤 닫는다(바로 닫으면 메시지가 스쳐 지나간다)
            var close = new System.Windows.Forms.Timer { Interval = 1800 };
            close.Tick += (_, _) =>
            {
                close.Stop();
                close.Dispose();
                DialogResult = DialogResult.Cancel;
            };
            close.Start();
            return;
        }
        _pinMsg.Text = $"PIN이 맞지 않습니다 — {MaxTries - _tries}번 더 넣을 수 있습니다.";
        _pinMsg.ForeColor = UiTheme.DangerDark;
    }

    /// <summary>
    /// Test hook that runs the same path as the button. It returns true only for OK; on the third
    /// miss it returns false, and Cancel is set later by the timer.
    /// </summary>
    internal bool TryPinForTest(string pin)
    {
        _pin.Text = pin;
        TryGo();
        return DialogResult == DialogResult.OK;
    }

    /// <summary>
    /// Lets tests check the message shown after each attempt.
    /// </summary>
    internal string PinMessageForTest => _pinMsg.Text;
}
