using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 메인 PC와 연결 — 메인 PC(주문장 > [라벨출력기 설정] > ④)에서 만든 6자리 연결 번호와 사업자등록번호를
/// 라이선스 서버에 보내 이 PC를 그 사업장의 라이선스에 붙이고 작업장 PC로 둔다.
/// </summary>
internal sealed class PairDialog : FitDialogForm
{
    internal const string PairPath = "/lic/pair";

    private readonly AppDb _db;
    private readonly TextBox _pin = new() { Width = 120, MaxLength = 7 };
    private readonly TextBox _bizNo = new() { Width = 160, MaxLength = 12 };
    private readonly StandardIconLabel _error = new() { AutoSize = true, ForeColor = UiTheme.Danger, MaximumSize = new System.Drawing.Size(360, 0) };

    public string Error { get; private set; } = "";

    private PairDialog(AppDb db)
    {
        _db = db;
        Text = "메인 PC와 연결";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        var note = new StandardIconLabel
        {
            Text = "메인 PC의 주문장 > [라벨출력기 설정] > ④에서 만든 6자리 연결 번호와\n그 사업장의 사업자등록번호를 넣어 주세요(24시간 안에 한 번).",
            Location = new System.Drawing.Point(20, 16), AutoSize = true,
        };
        Controls.Add(note);
        int y = 16 + note.PreferredHeight + 14;
        Controls.Add(new StandardIconLabel { Text = "연결 번호", Location = new System.Drawing.Point(20, y + 4), AutoSize = true });
        _pin.Location = new System.Drawing.Point(130, y);
        Controls.Add(_pin);
        y += 34;
        Controls.Add(new StandardIconLabel { Text = "사업자등록번호", Location = new System.Drawing.Point(20, y + 4), AutoSize = true });
        _bizNo.Location = new System.Drawing.Point(130, y);
        _bizNo.Text = db.GetSetting("company.business_number", "");
        Controls.Add(_bizNo);
        y += 32;
        _error.Location = new System.Drawing.Point(20, y);
        Controls.Add(_error);
        y += 40;
        var ok = UiHelpers.PrimaryButton("연결");
        ok.Location = new System.Drawing.Point(130, y);
        ok.Click += (_, _) => TryPair();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new System.Drawing.Point(230, y);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        ClientSize = new System.Drawing.Size(400, y + 50);
    }

    /// <summary>연결 창을 띄운다. 연결되면 true, 취소·실패면 false 와 마지막 오류 문구.</summary>
    public static bool Run(IWin32Window? owner, AppDb db, out string error)
    {
        using var dialog = new PairDialog(db);
        var ok = (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == DialogResult.OK;
        error = ok ? "" : dialog.Error;
        return ok;
    }

    /// <summary>숫자만 남긴 6자리 연결 번호, 아니면 null.</summary>
    internal static string? NormalizePin(string text)
    {
        var digits = Regex.Replace(text ?? "", @"\D", "");
        return digits.Length == 6 ? digits : null;
    }

    private void TryPair()
    {
        var pin = NormalizePin(_pin.Text);
        var bizNo = Regex.Replace(_bizNo.Text ?? "", @"\D", "");
        if (pin == null) { ShowError("연결 번호는 숫자 6자리입니다."); return; }
        if (bizNo.Length != 10) { ShowError("사업자등록번호 10자리를 넣어 주세요."); return; }
        UseWaitCursor = true;
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["pin"] = pin,
                ["business_number"] = bizNo,
                ["fingerprint"] = MachineIdentity.Code(_db),
                ["pc_name"] = Environment.MachineName,
                ["app_version"] = "1.37.0",
            };
            var (status, raw) = LicenseStartup.Sync(() => LicenseClient.PostJsonAsync(_db, PairPath, body, 12));
            var result = LicenseClient.HandleResponse(_db, status, raw, true, false);
            if (!result.Ok) { ShowError(result.Message); return; }
            _db.SaveSetting(SiblingSync.RoleKey, "branch");
            _db.LogActivity("시스템", "메인 PC와 연결", "연결 번호로 메인 PC와 연결", "", 0L, null, "");
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            ShowError("라이선스 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주세요.");
        }
        finally { UseWaitCursor = false; }
    }

    private void ShowError(string text)
    {
        Error = text;
        _error.Text = text;
    }
}
