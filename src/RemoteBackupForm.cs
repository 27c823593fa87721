using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 클라우드 백업(보조) 창 — 켜기(복구 카드 문구 발급·회사에 맡길지), 지금 올리기, 맡김 바꾸기, 끄기, 클라우드에서 복원.
/// 장부는 이 PC에서 암호화한 뒤 올리고, 복구 문구 없이는 회사도 열 수 없다.
/// </summary>
internal sealed class RemoteBackupForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly StandardIconLabel _state = Note("", UiTheme.TextStrong, 520);
    private readonly StandardIconLabel _msg = Note("", UiTheme.DangerDark, 520);
    private readonly CheckBox _escrow = new() { AutoSize = true, Text = "복구 문구를 회사에도 맡겨 두기(잃어버렸을 때 본인 확인 뒤 다시 받음)" };
    private readonly Button _toggle = UiHelpers.PrimaryButton("☁ 클라우드 백업 켜기");
    private readonly Button _upload = UiHelpers.SoftButton("⤴ 지금 올리기");

    public RemoteBackupForm(AppDb db)
    {
        _db = db;
        var root = FixedDialogBody("클라우드 백업 (보조)", new Padding(22, 18, 22, 16));
        root.Controls.Add(UiHelpers.Title("☁ 클라우드 백업 (보조)"));
        root.Controls.Add(Note("장부만 이 PC에서 암호화해 하루 한 번 회사 서버에 보관합니다. 영수증 사진·증빙 파일은 올리지 않으니 USB·NAS 백업도 함께 해 주세요.\n" +
                               "켜면 복구 카드의 24글자 복구 문구가 나옵니다. 문구가 있어야 다른 PC에서 되살릴 수 있습니다.", UiTheme.TextSecondary, 520));
        root.Controls.Add(_state);
        root.Controls.Add(_escrow);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
        var restore = UiHelpers.SoftButton("📥 클라우드에서 복원…");
        var close = UiHelpers.SoftButton("닫기");
        _toggle.Click += async (_, _) => await ToggleAsync();
        _upload.Click += async (_, _) => await RunAsync(async () => _msg.Text = await RemoteBackupService.UploadNowAsync(_db));
        _escrow.Click += async (_, _) =>
        {
            if (!RemoteBackupService.Enabled(_db)) return;
            var on = _escrow.Checked;
            await RunAsync(async () => await RemoteBackupService.SetEscrowAsync(_db, on));
        };
        restore.Click += (_, _) =>
        {
            using var f = new RemoteRestoreForm(_db);
            f.ShowDialog(this);
            if (RemoteRestoreForm.RestartRequested) Close();
            ShowState();
        };
        close.Click += (_, _) => Close();
        buttons.Controls.AddRange([_toggle, _upload, restore, close]);
        root.Controls.Add(buttons);
        root.Controls.Add(_msg);
        CancelButton = close;
        ShowState();
    }

    private void ShowState()
    {
        var on = RemoteBackupService.Enabled(_db);
        _escrow.Checked = on ? RemoteBackupService.EscrowOn(_db) : _escrow.Checked;
        _toggle.Text = on ? "클라우드 백업 끄기" : "☁ 클라우드 백업 켜기";
        _upload.Enabled = on && LanConfig.RunsSharedJobs;
        _state.Text = on
            ? "켜져 있음 · 마지막으로 올린 때: " + (RemoteBackupService.LastOk(_db) is { } ok ? BackupUi.FormatWhen(ok) : "아직 없음")
              + (RemoteBackupService.LastError(_db) is { Length: > 0 } err ? "\n문제: " + err : "")
            : "꺼져 있음";
    }

    private async Task ToggleAsync()
    {
        if (!RemoteBackupService.Enabled(_db))
        {
            var escrow = _escrow.Checked;
            await RunAsync(async () =>
            {
                var phrase = await RemoteBackupService.EnableAsync(_db, escrow);
                MessageBox.Show(this,
                    "클라우드 백업을 켰습니다. 아래 복구 문구를 복구 카드에 적어 안전한 곳에 두세요.\n\n" +
                    RemoteBackupService.Format(phrase) + "\n\n" +
                    "(이 문구는 이 PC의 [환경설정 > 백업/복구 > 클라우드 백업]에서 다시 볼 수 있습니다.)",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            return;
        }
        var answer = MessageBox.Show(this,
            "클라우드 백업을 끌까요?\n\n[예] 끄고 클라우드의 백업을 지금 지웁니다.\n[아니요] 끄기만 합니다(클라우드의 백업은 90일 안에 지워집니다).",
            Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel) return;
        var deleteNow = answer == DialogResult.Yes;
        await RunAsync(async () => await RemoteBackupService.DisableAsync(_db, deleteNow, _db.GetSetting("company.business_number", "")));
    }

    private async Task RunAsync(Func<Task> work)
    {
        _msg.Text = "";
        _msg.ForeColor = UiTheme.TextSecondary;
        UseWaitCursor = true;
        _toggle.Enabled = _upload.Enabled = false;
        try { await work(); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException)
        {
            _msg.ForeColor = UiTheme.DangerDark;
            _msg.Text = ex.Message;
        }
        finally
        {
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                _toggle.Enabled = true;
                ShowState();
            }
        }
    }

    /// <summary>안내 한 줄(글자 색·최대 폭).</summary>
    internal static StandardIconLabel Note(string text, Color color, int width) => new()
    {
        Text = text, AutoSize = true, ForeColor = color, MaximumSize = new Size(width, 0),
        Margin = new Padding(0, 4, 0, 6),
    };

    /// <summary>글 한 줄을 묻는 작은 창 — 취소하면 null.</summary>
    internal static string? AskText(IWin32Window owner, string title, string prompt, string initial)
    {
        using var f = new FitDialogForm
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = UiHelpers.BaseFont,
        };
        var root = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
        var box = new TextBox { Width = 320, Text = initial };
        var ok = UiHelpers.PrimaryButton("확인");
        ok.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange([ok, cancel]);
        root.Controls.AddRange([Note(prompt, UiTheme.TextStrong, 320), box, row]);
        f.Controls.Add(root);
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
