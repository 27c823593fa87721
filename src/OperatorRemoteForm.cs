/*
 * Gives the operator a fixed dialog that shows the admin remote-support address as a QR code, a
 * read-only text box, an open button and a copy button. OpenFor uses IsOperator to choose between
 * showing this dialog modally and opening the customer RemoteSupportDialog. IsOperator treats any
 * exception as "not an operator", so a failed check leads to the customer window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalvaTec;

// ================================================================
// 원격지원 요청 보기 — 운영자 전용
// ================================================================
// 관리 화면(/admin/remote) 주소를 QR·주소창·버튼으로 보여 줍니다.
// 운영자가 아니면 고객용 [원격지원 받기] 창(RemoteSupportDialog)을 엽니다.
sealed class OperatorRemoteForm : Form
{
    /// <summary>
    /// The QR drawing, text box, open button and clipboard copy all use this one constant, so
    /// changing it here updates all four.
    /// </summary>
    internal const string AdminRemoteUrl = "https://api.ledger-support.example/admin/remote";

    OperatorRemoteForm(AppDb db)
    {
        Text = "원격지원 요청 보기";
        StartPosition = FormStartPosition.CenterParent;
        Size = new(640, 420);
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        BackColor = Color.White;
        Font = UiHelpers.BaseFont;

        var qr = new PictureBox
        {
            Size = new(220, 220), Location = new(20, 20), BackColor = Color.White,
            SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "관리 화면 주소 QR",
        };
        var bmp = new Bitmap(220, 220);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            // Drawing into a 208-pixel square at offset 6 leaves a 6-pixel white margin on every
            // side of the 220-pixel bitmap (6 + 208 + 6 = 220).
            QrRender.Draw(g, new Rectangle(6, 6, 208, 208), AdminRemoteUrl);
        }
        qr.Image = bmp;
        // PictureBox does not dispose its Image, so the bitmap is released when the picture box
        // itself is disposed.
        qr.Disposed += (_, _) => bmp.Dispose();

        var title = new Label
        {
            AutoSize = true, Location = new(258, 22),
            Font = new("맑은 고딕", 13f, FontStyle.Bold), ForeColor = UiTheme.TitleColor,
            Text = "원격지원 요청 보기(관리 화면)",
        };
        var url = new TextBox { Location = new(260, 58), Width = 340, ReadOnly = true, Text = AdminRemoteUrl, AccessibleName = "관리 화면 주소" };
        var how = new Label
        {
            Location = new(258, 92), Size = new(350, 150), ForeColor = UiTheme.TextSecondary,
            Text = "고객이 [원격지원 받기]에서 상담사 번호를 누르거나 상담번호를 넣으면 이 화면에 요청이 뜹니다(텔레그램 알림도).\n[연결]을 누르면 이 PC의 RustDesk가 그 고객으로 열리고, 고객이 [허락]을 눌러야 연결됩니다.\n폰으로 보려면 왼쪽 QR을 찍으세요. 관리 화면은 로그인해야 열립니다.",
        };
        var open = UiHelpers.PrimaryButton("관리 화면 열기");
        open.AutoSize = false; open.Size = new(170, 36); open.Location = new(260, 250);
        open.Click += (_, _) => Open(AdminRemoteUrl);

        var copy = UiHelpers.SoftButton("주소 복사");
        copy.AutoSize = false; copy.Size = new(120, 36); copy.Location = new(open.Right + 8, 250);
        copy.Click += (_, _) =>
        {
            // If SetText throws, ShowCopyCompleted is skipped, so the copied notice appears only
            // after a successful copy.
            try { Clipboard.SetText(AdminRemoteUrl); UiHelpers.ShowCopyCompleted(copy); }
            catch (ExternalException) { }          // 클립보드 사용 중 — 무시
        };

        var client = new LinkLabel
        {
            AutoSize = true, Location = new(258, 300),
            Text = "고객 쪽 [원격지원 받기] 창 열어 보기", AccessibleName = "고객 원격지원 창",
        };
        client.LinkClicked += (_, _) => RemoteSupportDialog.Open(this, db);

        var close = UiHelpers.SoftButton("닫기");
        close.AutoSize = false; close.Size = new(90, 36); close.Location = new(510, 330);
        close.Click += (_, _) => Close();

        Controls.AddRange([qr, title, url, how, open, copy, client, close]);
    }

    static void Open(string url)
    {
        // UseShellExecute lets Windows open the address in the default browser; without it,
        // Process.Start would try to run the URL as a program.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { /* 기본 브라우저 없음 — 열리지 않을 뿐 */ }
    }

    // 운영자면 이 창을, 아니면 고객용 원격지원 창을 엽니다.
    internal static void OpenFor(IWin32Window owner, AppDb db)
    {
        if (IsOperator(db))
        {
            // A form shown with ShowDialog is not disposed when it closes, so using releases it
            // once the dialog returns.
            using var dlg = new OperatorRemoteForm(db);
            dlg.ShowDialog(owner);
        }
        else
        {
            RemoteSupportDialog.Open(owner, db);    // 일반 고객 PC에는 운영자 창이 뜨지 않음
        }
    }

    // 조회 실패는 '일반 사용자'로 봅니다
    internal static bool IsOperator(AppDb db)
    {
        // Either check alone is enough, and IsOperatorPc runs only when Hint returns false.
        try { return OperatorClient.Hint(db) || DemoMode.IsOperatorPc(); }
        catch (Exception) { return false; }
    }
}
