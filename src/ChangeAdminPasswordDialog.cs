using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 관리자 비밀번호를 바꿀 때 쓰는 창 — 처음 비밀번호(admin1234)를 / 관리자가 바꾸고 싶을 때 연다.
///
///   - 닫기 단추(X)가 동작하고, 시작할 때는 모니터 중앙에, 그 밖에는 부모 창 중앙에 뜹니다.
///   - 제목 줄이 있는 일반 대화창입니다.
///   - 바꾼 일은 실행 장부에 남깁니다.
/// </summary>
internal sealed class ChangeAdminPasswordDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly string _username;
    private readonly PasswordDialogMode _mode;
    private readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true }, _confirm = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly Label _error = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.Danger, Visible = false, MaximumSize = new(330, 0) };

    /// <summary>시험용 — 설정되면 창을 띄우지 않고 {새 비밀번호, 한 번 더}를 받아 씁니다.</summary>
    internal static Func<(string, string)?>? AnswerForTest;
    /// <summary>시험용 — 마지막으로 연 모드.</summary>
    internal static PasswordDialogMode? LastModeForTest;

    internal ChangeAdminPasswordDialog(AppDb db, string username, PasswordDialogMode mode = PasswordDialogMode.Startup, string? purpose = null)
    {
        _db = db;
        _username = username;
        _mode = mode;
        Text = mode == PasswordDialogMode.FirstSet ? "관리자 비밀번호 최초 설정" : "관리자 비밀번호 변경";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = mode == PasswordDialogMode.Startup ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        // Only the startup window has no parent, so only it needs a taskbar entry.
        ShowInTaskbar = mode == PasswordDialogMode.Startup;
        Font = UiHelpers.BaseFont;
        ScaleLayoutWithDpi = true;

        var info = new StandardIconLabel { Text = InfoText(mode, purpose), Location = new Point(20, 16), AutoSize = true, MaximumSize = new Size(360, 0) };
        Controls.Add(info);
        // The fields start below the wrapped info text. For example, a 60-pixel-high label puts
        // them at y = 16 + 60 + 14 = 90.
        int y = 16 + info.GetPreferredSize(new Size(360, 0)).Height + 14;

        // The account name is shown at startup, or when more than one administrator exists, so the
        // user can tell which account is being changed.
        if (mode == PasswordDialogMode.Startup || UserService.AdminIds(db).Count > 1)
        {
            Controls.Add(new StandardIconLabel { Text = "아이디", Location = new Point(20, y), AutoSize = true });
            Controls.Add(new StandardIconLabel { Text = username, Location = new Point(130, y), AutoSize = true, Font = new Font(UiHelpers.BaseFont, FontStyle.Bold) });
            y += 30;
        }

        Controls.Add(new StandardIconLabel { Text = "새 비밀번호", Location = new Point(20, y + 4), AutoSize = true });
        _password.Location = new Point(130, y);
        Controls.Add(_password);
        y += 36;

        Controls.Add(new StandardIconLabel { Text = "한 번 더", Location = new Point(20, y + 4), AutoSize = true });
        _confirm.Location = new Point(130, y);
        Controls.Add(_confirm);
        y += 34;

        _error.Location = new Point(20, y);
        Controls.Add(_error);
        y += 40;

        Button ok = UiHelpers.PrimaryButton(mode == PasswordDialogMode.FirstSet ? "설정" : "변경");
        ok.Location = new Point(130, y);
        ok.Click += (_, _) => TryOk();
        Button cancel = UiHelpers.SoftButton(mode == PasswordDialogMode.Startup ? "취소(종료)" : "취소");
        cancel.Location = new Point(240, y);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        // The extra 50 pixels below y leave room for the button row.
        ClientSize = new Size(400, y + 50);
        Shown += (_, _) => _password.Focus();
    }

    /// <summary>모드에 맞는 설명글.</summary>
    internal static string InfoText(PasswordDialogMode mode, string? purpose)
    {
        // Only FirstSet and Change put the purpose in front of their text. The Startup text never
        // shows it.
        string lead = string.IsNullOrWhiteSpace(purpose) ? "" : purpose.Trim() + "\n\n";   // 시키는 쪽에서 붙인 이유
        return mode switch
        {
            PasswordDialogMode.FirstSet => lead + "관리자 비밀번호를 처음 정합니다 — 앞으로 중요한 자료를 지울 때 이 비밀번호를 묻습니다.\n"
                + "새 비밀번호를 정해 주세요(6자 이상, 숫자·글자). 정한 비밀번호는 꼭 따로 적어 두세요.",
            PasswordDialogMode.Change => lead + "새 관리자 비밀번호를 정해 주세요(6자 이상, 숫자·글자).\n정한 비밀번호는 꼭 따로 적어 두세요.",
            _ => "처음 비밀번호(admin1234)는 누구나 알고 있어 장부를 지킬 수 없습니다.\n"
               + "지금 새 비밀번호를 정해 주세요(6자 이상, 숫자·글자).\n바꾸지 않으면 프로그램을 닫습니다. 정한 비밀번호는 꼭 따로 적어 두세요.",
        };
    }

    /// <summary>실행 장부/변경 로그에 남길 글 — 설명문 전체가 아니라 <i>무엇이 바뀌었는지</i>(예: "'관리자' 처음 비밀번호를 새 비밀번호로 바꿈").</summary>
    private static string LogText(PasswordDialogMode mode, string username) => mode switch
    {
        PasswordDialogMode.FirstSet => "'" + username + "' 관리자 비밀번호를 처음 정함",
        PasswordDialogMode.Change => "'" + username + "' 관리자 비밀번호를 새로 바꿈",
        _ => "'" + username + "' 처음 비밀번호를 새 비밀번호로 바꿈(기본 계정 폐기)",
    };

    private void TryOk()
    {
        string? msg = UserService.SetPassword(_db, _username, _password.Text, _confirm.Text, "관리자");
        // SetPassword returns null on success and an error message otherwise. The dialog stays
        // open and the text is selected so retyping replaces it.
        if (msg != null) { _error.Text = msg; _error.Visible = true; _password.SelectAll(); _password.Focus(); return; }
        _db.LogActivity("시스템", "관리자 비밀번호 바꿈", LogText(_mode, _username)); // 어느 쪽 관리자인지 + 어떤 일인지. 비밀번호 글자는 장부에 남기지 않습니다.
        // The OK button has no DialogResult of its own, so the modal window closes only here,
        // after a successful save.
        DialogResult = DialogResult.OK;
    }

    /// <summary>OK 시 비밀번호가 DB에 저장됐으면 true(취소·실패면 false).</summary>
    public static bool Run(AppDb db, string username, PasswordDialogMode mode = PasswordDialogMode.Startup,
        string? purpose = null, IWin32Window? owner = null)
    {
        // Set before the test hook is checked, so both the test path and the window path record
        // the mode.
        LastModeForTest = mode;
        // 화면을 띄우지 않는 시험용 — {새 비밀번호, 한 번 더}를 돌려주면 그대로 저장을 시도합니다.
        if (AnswerForTest is { } answer)
        {
            // A null answer from the hook counts as a cancel. As in TryOk, the change is logged
            // and true is returned only when SetPassword returns null.
            if (answer() is var (p1, p2) && UserService.SetPassword(db, username, p1, p2, "관리자") == null)
            {
                db.LogActivity("시스템", "관리자 비밀번호 바꿈", LogText(mode, username));
                return true;
            }
            return false;
        }
        using var dlg = new ChangeAdminPasswordDialog(db, username, mode, purpose);
        return (owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner)) == DialogResult.OK;
    }
}
