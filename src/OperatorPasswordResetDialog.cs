/*
 * Lets the operator reset a user's password: it collects a user id and a new password typed twice,
 * on a fixed-size form laid out by hand with a running y coordinate. All three values go to
 * UserService.ResetByOperator, which returns either an error text or null. Open shows the dialog
 * only when OperatorClient.Hint returns true for the database.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 사장님 비밀번호 재설정 (운영자 PC 전용).
///
/// 새 비밀번호는 운영자가 정하지 않고 사장님이 직접 넣게 한다.
/// </summary>
internal sealed class OperatorPasswordResetDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly TextBox _id = new() { Width = 200 };
    private readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly TextBox _confirm = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly Label _error = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.Danger, Visible = false, MaximumSize = new Size(330, 0) };

    internal OperatorPasswordResetDialog(AppDb db)
    {
        _db = db;
        Text = "운영자 — 비밀번호 재설정";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        ScaleLayoutWithDpi = true;

        var note = new StandardIconLabel
        {
            Text = "사장님이 비밀번호를 잊었을 때만 쓰세요(운영자 PC 전용).\n" +
                   "본인 확인 후, 새 비밀번호를 사장님이 직접 넣게 해 주세요.",
            Location = new Point(20, 16), AutoSize = true, MaximumSize = new Size(360, 0)
        };
        Controls.Add(note);

        // The first field row starts below the wrapped note: the note's measured height at a
        // 360-pixel width, plus a 14-pixel gap.
        var y = 16 + note.GetPreferredSize(new Size(360, 0)).Height + 14;
        Controls.Add(new StandardIconLabel { Text = "아이디", Location = new Point(20, y + 4), AutoSize = true });
        _id.Location = new Point(130, y);
        // The id box is prefilled with the first stored user id, or "admin" when there is none.
        _id.Text = UserService.UserIds(db).FirstOrDefault() ?? "admin";
        Controls.Add(_id);

        y += 36;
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
        var ok = UiHelpers.PrimaryButton("저장");
        ok.Location = new Point(130, y);
        ok.Click += (_, _) => TryOk();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new Point(240, y);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange([ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
        // The client height follows the last y value, so the buttons keep a 50-pixel bottom
        // margin.
        ClientSize = new Size(400, y + 50);

        // Focus goes to the password box because the id is usually already filled in.
        Shown += (_, _) => _password.Focus();
    }

    private void TryOk()
    {
        var error = UserService.ResetByOperator(_db, _id.Text, _password.Text, _confirm.Text);
        // On error the message appears inline and the dialog stays open; on success, setting
        // DialogResult to OK closes the modal.
        if (error is not null)
        {
            _error.Text = error;
            _error.Visible = true;
            return;
        }
        MessageBox.Show(this, "'" + _id.Text.Trim() + "' 비밀번호를 다시 정했습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
    }

    public static void Open(IWin32Window owner, AppDb db)
    {
        // When Hint is false, no window appears at all.
        if (!OperatorClient.Hint(db)) return;
        using var dialog = new OperatorPasswordResetDialog(db);
        dialog.ShowDialog(owner);
    }
}
