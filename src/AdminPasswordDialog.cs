/*
 * Asks an administrator to prove their password before a sensitive action, and returns which
 * administrator passed. ConfirmWho is the entry point, with three paths. When no real
 * administrator exists yet, it hands off to the first-set password dialog. When the AnswerForTest
 * hook is set, it checks that answer without opening a window. Otherwise it shows this modal form,
 * which hides the ID box when exactly one administrator exists. Every path that checks a password
 * ends in IsAdmin, which accepts only accounts whose verified role is the administrator role.
 */
using System.Windows.Forms;
namespace JalvaTec;

/// <summary>관리자 비밀번호 확인 창.</summary>
internal sealed class AdminPasswordDialog : FitDialogForm
{
    private readonly TextBox _id = new() { Width = 200 };
    private readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly Label _error = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.Danger, Visible = false };
    private readonly AppDb _db;
    /// <summary>
    /// Holds the ID of the only administrator when AdminIds returns exactly one. It is null when
    /// there are zero or several, and then the form shows an ID box and checks whatever ID is
    /// typed.
    /// </summary>
    private readonly string _onlyAdmin;
    /// <summary>테스트가 답을 주입한다(id는 비워두면 등록된 관리자). null이 아니면 대화상자를 띄우지 않고 이 답을 쓴다.</summary>
    internal static System.Func<(string id, string password)?> AnswerForTest;

    /// <summary>마지막으로 통과시킨 관리자 아이디.</summary>
    private string ConfirmedId { get; set; } = "";

    private AdminPasswordDialog(AppDb db, string purpose)
    {
        _db = db;
        _onlyAdmin = UserService.AdminIds(db) is { Count: 1 } admins ? admins[0] : null;
        Text = "관리자 확인";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        ScaleLayoutWithDpi = true;
        var note = new StandardIconLabel { Text = _onlyAdmin == null
                ? purpose + "\n관리자 아이디와 비밀번호를 입력해 주세요."
                : purpose + "\n관리자 비밀번호를 입력해 주세요.",
            Location = new System.Drawing.Point(20, 16), AutoSize = true, MaximumSize = new System.Drawing.Size(330, 0) };
        Controls.Add(note);
        // Acts as a vertical layout cursor: each row below the note is placed at y, then y
        // advances. When the ID row is shown, everything after it moves down by 36 pixels.
        int y = 16 + note.GetPreferredSize(new System.Drawing.Size(330, 0)).Height + 14;
        if (_onlyAdmin == null)
        {
            // 아이디가 따로 있는 관리자 계정(예: 운영용 admin)도 들어올 수 있게 둔다.
            Controls.Add(new StandardIconLabel { Text = "아이디", Location = new System.Drawing.Point(20, y + 4), AutoSize = true });
            _id.Location = new System.Drawing.Point(110, y);
            _id.Text = DefaultId(db);
            Controls.Add(_id);
            y += 36;
        }
        Controls.Add(new StandardIconLabel { Text = "비밀번호", Location = new System.Drawing.Point(20, y + 4), AutoSize = true });
        _password.Location = new System.Drawing.Point(110, y);
        Controls.Add(_password);
        y += 30;
        var forgot = new LinkLabel { Text = "비밀번호를 잊었어요", AutoSize = true, Location = new System.Drawing.Point(110, y) };
        // After a successful reset, the typed password is cleared and a hint is shown. The dialog
        // stays open, so the new password must still be entered to pass.
        forgot.LinkClicked += (_, _) =>
        {
            if (PasswordResetCodeDialog.Open(this, _db))
            {
                _password.Clear();
                _error.Text = "새 비밀번호로 입력해 주세요.";
                _error.Visible = true;
                _password.Focus();
            }
        };
        Controls.Add(forgot);
        y += 26;
        _error.Location = new System.Drawing.Point(110, y);
        Controls.Add(_error);
        y += 24;
        var ok = UiHelpers.PrimaryButton("확인");
        ok.Location = new System.Drawing.Point(110, y);
        // The OK button has no DialogResult of its own, so a wrong password leaves the dialog
        // open; only TryOk sets OK, and only after IsAdmin passes.
        ok.Click += (_, _) => TryOk();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new System.Drawing.Point(210, y);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        ClientSize = new System.Drawing.Size(370, y + 50);
        Shown += (_, _) => _password.Focus();
    }

    /// <summary>마지막으로 로그인하던 아이디(이 기계의 설정). 없으면 관리자 계정을 기본으로 본다.</summary>
    private static string DefaultId(AppDb db)
    {
        string last = db.GetSetting("login.saved_username", "").Trim();
        // Falls back to the administrator account when the saved login name is blank after
        // trimming.
        return last.Length > 0 ? last : UserService.AdminAccount(db);
    }

    /// <summary>
    /// Both length checks run before Verify, so a blank ID or empty password fails without a
    /// lookup. A correct password for a non-administrator role also fails.
    /// </summary>
    internal static bool IsAdmin(AppDb db, string id, string password) =>
        id.Trim().Length > 0 && password.Length > 0 && UserService.Verify(db, id.Trim(), password, out string role) && role == "관리자";

    private void TryOk()
    {
        // 관리자가 한 명이면 그 계정으로 확인한다. 둘 이상이면 아이디를 본다.
        string id = _onlyAdmin ?? _id.Text.Trim();
        // ConfirmedId is recorded before DialogResult is set, because setting it closes the modal
        // and ConfirmWho then reads this value.
        if (IsAdmin(_db, id, _password.Text)) { ConfirmedId = id; DialogResult = DialogResult.OK; }
        else
        {
            _error.Text = _onlyAdmin == null ? "아이디 또는 비밀번호가 맞지 않습니다(관리자 계정만)." : "비밀번호가 맞지 않습니다.";
            _error.Visible = true;
            _password.SelectAll();
            _password.Focus();
        }
    }

    /// <summary>관리자 비밀번호 재확인. 관리자 비밀번호가 아직 없으면 먼저 정하게 한다.</summary>
    public static bool Confirm(IWin32Window owner, AppDb db, string purpose) => ConfirmWho(owner, db, purpose) != null;

    /// <summary>맞으면 그 관리자 아이디(운영용 계정일 수 있음)를, 아니면 null.</summary>
    public static string ConfirmWho(IWin32Window owner, AppDb db, string purpose)
    {
        // With no real administrator yet, the caller is asked to set the password first. Success
        // confirms the administrator account itself.
        if (!UserService.HasRealAdmin(db))
        {
            string account = UserService.AdminAccount(db);
            return ChangeAdminPasswordDialog.Run(db, account, PasswordDialogMode.FirstSet, purpose, owner) ? account : null;
        }
        if (AnswerForTest is { } answer)
        {
            // A null answer counts as cancel. An empty ID is replaced by the administrator only
            // when exactly one exists, matching how the form hides its ID box.
            if (answer() is not { } r) return null;
            var admins = UserService.AdminIds(db);
            string id = admins is { Count: 1 } && r.id.Trim().Length == 0 ? admins[0] : r.id.Trim();
            return IsAdmin(db, id, r.password) ? id : null;
        }
        using var dialog = new AdminPasswordDialog(db, purpose);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.ConfirmedId : null;
    }

    internal static AdminPasswordDialog CreateForTest(AppDb db) => new(db, "거래처를 완전 삭제합니다.");
}
