/*
 * Shows the terms and privacy consent prompt after startup when LegalAck has no agreement on
 * record. ScheduleAfterShown waits 1.5 seconds on a UI timer, checks the record again and then
 * calls Show, whose agree button records the acknowledgement before closing.
 */
namespace JalvaTec;

/// <summary>시작 뒤 약관·처리방침 안내 — 지금 판에 동의한 기록이 없을 때 한 번 띄우고, [동의]하면 기록한다.</summary>
internal static class LegalNotice
{
    public static void ScheduleAfterShown(Form owner, AppDb db)
    {
        // When agreement is already recorded, no timer is created at all.
        if (LegalAck.Current(db)) return;
        var timer = new System.Windows.Forms.Timer { Interval = 1500 };
        timer.Tick += (_, _) =>
        {
            // The timer is disposed on its first tick, so each schedule call offers the dialog at
            // most once.
            timer.Dispose();
            // Checked again because during the 1500 ms wait the owner may have closed or an
            // agreement may have been recorded some other way.
            if (!owner.IsDisposed && !LegalAck.Current(db)) Show(owner, db);
        };
        timer.Start();
    }

    internal static void Show(Form owner, AppDb db)
    {
        using var form = new FitDialogForm
        {
            Text = "바로장부 이용약관·개인정보 처리방침 안내", ClientSize = new Size(520, 220), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont, BackColor = Color.White,
        };
        var text = new Label
        {
            Text = "바로장부를 쓰시려면 이용약관과 개인정보 처리방침에 동의해 주세요.\n아래 링크에서 전문을 볼 수 있고, 도움말 메뉴에서도 언제든 다시 볼 수 있습니다.",
            Location = new Point(20, 20), Size = new Size(480, 60),
        };
        // Plain link text: Mono's LinkLabel lays out the text after an emoji (a surrogate pair) in broken pieces.
        var terms = new LinkLabel { Text = "이용약관 보기", AutoSize = true, Location = new Point(20, 96) };
        terms.LinkClicked += (_, _) => LegalDocForm.Open(form, LegalDoc.Terms, null);
        var privacy = new LinkLabel { Text = "개인정보 처리방침 보기", AutoSize = true, Location = new Point(180, 96) };
        privacy.LinkClicked += (_, _) => LegalDocForm.Open(form, LegalDoc.Privacy, null);
        var agree = UiHelpers.PrimaryButton("동의합니다");
        agree.Location = new Point(250, 150);
        // Only this button writes the record. "Later" or closing the window leaves nothing, so the
        // prompt comes back on the next schedule call.
        agree.Click += (_, _) => { LegalAck.Record(db); form.DialogResult = DialogResult.OK; };
        var later = UiHelpers.SoftButton("나중에");
        later.Location = new Point(380, 150);
        later.Click += (_, _) => form.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange([text, terms, privacy, agree, later]);
        form.ShowDialog(owner);
    }
}
