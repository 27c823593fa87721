/*
 * Builds a top-down panel with a status line, a key box with its register button, a row of tools
 * and a result line. Each action writes to _result and refreshes _status from LicenseService.Load.
 * Register saves the key through LicenseService.SaveIfValid and then runs Check, which calls
 * LicenseStartup.Refresh synchronously under a wait cursor. A successful refresh or pairing sets
 * DialogResult to OK, which closes the modal dialog. Failures leave it open with the message
 * shown.
 */
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 라이선스 등록·확인 창 — 지금 상태를 보여 주고, 인증키 등록·[🔄 지금 확인]·인증키 복사·
/// 메인 PC와 연결·장부 백업에서 복원을 한곳에서 한다. 서버 확인이 된 때만 OK 로 닫힌다.
/// </summary>
internal sealed class LicenseDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly StandardIconLabel _status = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0) };
    private readonly TextBox _key = new() { Width = 330 };
    private readonly StandardIconLabel _result = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0), ForeColor = UiTheme.TextSecondary };

    /// <param name="fromMenu">메뉴에서 열었으면 [닫기], 시작 때 열었으면 [종료].</param>
    public LicenseDialog(AppDb db, LicenseStatus status, bool fromMenu)
    {
        _db = db;
        Text = "라이선스 등록·확인";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;

        var root = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(18, 16, 18, 12),
        };
        Controls.Add(root);
        ShowStatus(status);
        root.Controls.Add(_status);
        root.Controls.Add(new StandardIconLabel
        {
            Text = "인증키 (예: BJB-20250101-ABCD-0123456789ABCDEF0123)", AutoSize = true,
            Margin = new Padding(0, 14, 0, 4),
        });
        _key.Text = db.GetSetting("license.key", "").Trim();
        var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var save = UiHelpers.PrimaryButton("등록");
        save.Click += (_, _) => Register();
        keyRow.Controls.Add(_key);
        keyRow.Controls.Add(save);
        root.Controls.Add(keyRow);

        var tools = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new System.Drawing.Size(470, 0), Margin = new Padding(0, 10, 0, 0) };
        var check = UiHelpers.SoftButton("🔄 지금 확인");
        check.Click += (_, _) => Check();
        var copy = UiHelpers.SoftButton("📋 이 PC의 인증키 복사");
        copy.Click += (_, _) => CopyKey();
        var pair = UiHelpers.SoftButton("🔗 메인 PC와 연결");
        pair.Click += (_, _) =>
        {
            // If the pairing failed and the error text is empty, the previous result text is left
            // in place.
            if (!PairDialog.Run(this, _db, out var error))
            {
                if (error.Length > 0) _result.Text = error;
                return;
            }
            ShowStatus(LicenseService.Load(_db));
            _result.Text = "메인 PC와 연결했습니다.";
            // Setting DialogResult on a modal form closes it, so successful pairing ends the
            // dialog as OK.
            DialogResult = DialogResult.OK;
        };
        var restore = UiHelpers.SoftButton("🗂 장부 백업에서 복원");
        restore.Click += (_, _) => BackupUi.RestoreFromOtherFile(this, _db);
        tools.Controls.AddRange(new Control[] { check, copy, pair, restore });
        root.Controls.Add(tools);
        root.Controls.Add(_result);

        var close = UiHelpers.OutlineButton(fromMenu ? "닫기" : "종료");
        // The button's DialogResult closes the form with no handler. CancelButton also maps Escape
        // to it.
        close.DialogResult = DialogResult.Cancel;
        close.Margin = new Padding(0, 12, 0, 0);
        root.Controls.Add(close);
        CancelButton = close;
        // Enter in the key box runs Register.
        AcceptButton = save;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    private void ShowStatus(LicenseStatus status)
    {
        // Three states: usable, read-only after expiry, and any other refusal, which gets the
        // danger colour like read-only.
        _status.Text = (status.IsValid ? "✅ " : status.ReadOnly ? "🔒 " : "⛔ ") + status.Message;
        _status.ForeColor = status.IsValid ? UiTheme.TextStrong : UiTheme.Danger;
    }

    /// <summary>형식을 보고 저장한 뒤 서버에 확인한다 — 저장만으로는 아무것도 풀리지 않는다.</summary>
    private void Register()
    {
        var saved = LicenseService.SaveIfValid(_db, _key.Text);
        if (!saved.IsValid)
        {
            _result.Text = saved.Message;
            return;
        }
        // The key is re-read from settings so that the box shows exactly what was saved.
        _key.Text = _db.GetSetting("license.key", "").Trim();
        Check();
    }

    private void Check()
    {
        UseWaitCursor = true;
        try
        {
            var result = LicenseStartup.Refresh(_db);
            ShowStatus(LicenseService.Load(_db));
            _result.Text = result.Ok ? "라이선스 서버에서 확인했습니다." : result.Message;
            if (result.Ok) DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _result.Text = "라이선스 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주세요.\n(" + ex.Message + ")";
        }
        finally { UseWaitCursor = false; }
    }

    private void CopyKey()
    {
        var key = _db.GetSetting("license.key", "").Trim();
        if (key.Length == 0)
        {
            _result.Text = "이 PC에는 아직 인증키가 없습니다.";
            return;
        }
        // Clipboard.SetText throws on an empty string, which is why the empty key is handled
        // above.
        Clipboard.SetText(key);
        _result.Text = "인증키를 복사했습니다. 다른 PC의 이 창에 붙여 넣으세요.";
    }
}
