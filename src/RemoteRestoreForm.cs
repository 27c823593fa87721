/*
 * Lets a store pull down and restore a cloud backup or, in prove-only mode, just show that it
 * holds the backup's recovery phrase. LoadAsync fetches the backup list for the entered key and
 * business number into _remote. AskEscrowAsync and TakeEscrowAsync form a two-step request for a
 * phrase held by the company, which fills the phrase box. GoAsync loads the list first if needed,
 * then opens the chosen file's key with the phrase, proves it to the server, downloads the backup
 * and passes it to the restore confirmation.
 */
using System.Linq;
using System.Threading.Tasks;

namespace JalvaTec;

/// <summary>
/// 클라우드에서 복원.
/// </summary>
internal sealed class RemoteRestoreForm : FitDialogForm
{
    /// <summary>
    /// Static and set to true only after the user confirms a restore. Nothing in this class resets
    /// it, so callers read it after the dialog closes.
    /// </summary>
    internal static bool RestartRequested;

    readonly AppDb _db; 
    /// <summary>
    /// In prove-only mode the list is hidden, the first file is used, and GoAsync stops with
    /// DialogResult.OK right after ProveAsync.
    /// </summary>
    readonly bool _proveOnly;
    readonly System.Windows.Forms.TextBox _serial, _biz, _phrase; 
    readonly System.Windows.Forms.ListBox _list;
    readonly System.Windows.Forms.Label _msg;
    readonly System.Windows.Forms.Button _load;
    readonly System.Windows.Forms.Button _go;
    readonly System.Windows.Forms.Button _askEscrow, _takeEscrow;
    /// <summary>
    /// Stays null until a LoadAsync call succeeds. A failed load keeps the earlier value, because
    /// the assignment only runs when ListAsync returns.
    /// </summary>
    RemoteBackupService.RemoteList? _remote;
    (long Id, string PublicKey)? _escrowRequest;

    public RemoteRestoreForm(AppDb db, bool proveOnly = false)
    {
        _db = db; _proveOnly = proveOnly; Text = proveOnly ? "복구 문구로 확인" : "클라우드에서 복원";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent; FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
        AutoSize = true; AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink; Font = UiHelpers.BaseFont;

        _go = UiHelpers.PrimaryButton(proveOnly ? "확인" : "📥 복원");
        var root = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, Padding = new System.Windows.Forms.Padding(22, 18, 22, 16) };
        Controls.Add(root);
        root.Controls.Add(UiHelpers.Title(proveOnly ? "☁ 클라우드 백업 복구 문구로 확인" : "☁ 클라우드에서 복원"));
        root.Controls.Add(RemoteBackupForm.Note(proveOnly ? "클라우드 백업을 켜 두셨다면, 복구 문구를 확인하는 것으로 본인 확인이 되어 최근에 쓴 PC 자리도 바로 이 PC로 옮길 수 있습니다." : "클라우드 백업을 켜 두었던 매장만 쓸 수 있습니다. 인증키·사업자등록번호로 백업 목록을 불러온 뒤, 복구 카드의 복구 문구로 풉니다.\n영수증 사진·증빙 파일은 회사에 없으니 USB 등에 따로 둔 것을 쓰세요.", UiTheme.TextSecondary, 520));
        root.Controls.Add(Label("인증키"));
        // Prefilled from the saved license key setting, and the user can change it.
        _serial = new System.Windows.Forms.TextBox { Width = 380 }; _serial.Text = db.GetSetting("license.key", "").Trim(); root.Controls.Add(_serial);
        root.Controls.Add(Label("사업자등록번호(이 인증키에 등록한 번호)"));
        _biz = new System.Windows.Forms.TextBox { Width = 200, MaxLength = 12 };
        // Each character goes through ToAsciiDigit, and anything that is still not an ASCII digit
        // is dropped. The Biz property applies the same cleanup on every read.
        _biz.Text = new string(db.GetSetting("company.business_number", "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        _load = UiHelpers.SoftButton("백업 목록 불러오기"); _load.Click += async (_, _) => await LoadAsync();
        var serialRow = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = false }; serialRow.Controls.AddRange([_biz, _load]); root.Controls.Add(serialRow);
        _list = new System.Windows.Forms.ListBox { Width = 520, Height = 150, Font = new System.Drawing.Font("맑은 고딕", 9.5f) };
        // The list is always created, but it is only shown and filled in restore mode.
        if (!proveOnly)
        {
            root.Controls.Add(Label("복원할 백업"));
            root.Controls.Add(_list);
        }
        root.Controls.Add(Label("복구 문구 (복구 카드의 24글자 — 띄어쓰기·'-'는 상관없음)"));
        _phrase = new System.Windows.Forms.TextBox { Width = 420, Font = new System.Drawing.Font("Consolas", 13f, System.Drawing.FontStyle.Bold), CharacterCasing = System.Windows.Forms.CharacterCasing.Upper };
        root.Controls.Add(_phrase);
        _askEscrow = UiHelpers.SoftButton("복구 문구를 잃어버렸어요 — 회사에 맡긴 문구 요청"); _takeEscrow = UiHelpers.SoftButton("받았는지 확인");
        // Disabled until a list load succeeds, which confirms that the key and number work before
        // an escrow request is sent.
        _askEscrow.Enabled = false;
        _askEscrow.Click += async (_, _) => await AskEscrowAsync(); _takeEscrow.Visible = false; _takeEscrow.Click += async (_, _) => await TakeEscrowAsync();
        var escrowRow = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0, 6, 0, 0) };
        escrowRow.Controls.AddRange([_askEscrow, _takeEscrow]); root.Controls.Add(escrowRow);
        _msg = new StandardIconLabel { AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0), ForeColor = UiTheme.DangerDark, Margin = new System.Windows.Forms.Padding(0, 6, 0, 0) };
        root.Controls.Add(_msg);
        var btns = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0, 12, 0, 0) };
        var close = UiHelpers.SoftButton("닫기"); close.Click += (_, _) => Close();
        _go.Click += async (_, _) => await GoAsync();
        btns.Controls.AddRange([_go, close]); root.Controls.Add(btns);
        // Enter runs GoAsync and Esc closes the dialog.
        AcceptButton = _go; CancelButton = close;
    }

    static System.Windows.Forms.Label Label(string text) => new StandardIconLabel
    {
        Text = text,
        AutoSize = true,
        Font = new System.Drawing.Font(UiHelpers.BaseFont, System.Drawing.FontStyle.Bold),
        Margin = new System.Windows.Forms.Padding(0, 10, 0, 3),
    };

    /// <summary>
    /// Recomputed from the text box on every read, so edits after loading are sent in the same
    /// cleaned form.
    /// </summary>
    string Biz
    {
        get
        {
            return new string(_biz.Text.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        }
    }

    async Task LoadAsync()
    {
        Cursor = System.Windows.Forms.Cursors.WaitCursor;
        try
        {
            // Each list entry is added in the same order as _remote.Files, so the list's
            // SelectedIndex can index Files directly in GoAsync.
            _remote = await RemoteBackupService.ListAsync(_db, _serial.Text, Biz);
            _askEscrow.Enabled = true;
            if (!_proveOnly)
            {
                _list.Items.Clear();
                foreach (var f in _remote.Files)
                {
                    _list.Items.Add($"{BackupUi.FormatWhen(f.MadeAt)} · {BackupUi.FormatSize(f.Size)}");
                }
                if (_list.Items.Count > 0)
                {
                    // Selecting the first entry, which is usually the newest, gives GoAsync a
                    // default choice.
                    _list.SelectedIndex = 0;
                }
            }
            _msg.ForeColor = UiTheme.TextStrong;
            // An empty list still counts as a successful load, so _remote is set and the escrow
            // button is enabled.
            if (_remote.Files.Count == 0)
            {
                _msg.Text = "이 번호로 된 백업이 없습니다. 사업자등록번호를 맞게 넣었는지, 이 매장이 클라우드 백업을 쓰는 매장인지 확인하세요.";
            }
            else
            {
                _msg.Text = $"불러왔습니다. {(_proveOnly ? "클라우드 백업을 확인사용중이셨다면, 복구 카드의 복구 문구를 확인하여 본인을 증명해주세요." : "복원할 백업을 고르고 복구 문구를 넣어 주세요.")}";
            }
        }
        catch (System.Exception ex)
        {
            _msg.ForeColor = UiTheme.DangerDark;
            _msg.Text = ex.Message;
        }
        finally
        {
            Cursor = System.Windows.Forms.Cursors.Default;
        }
    }

    async Task AskEscrowAsync()
    {
        try
        {
            // The request id and public key exist only in this field. Closing the form loses them,
            // which is why the message says to ask again.
            _escrowRequest = await RemoteBackupService.AskEscrowAsync(_db, _serial.Text, Biz); _takeEscrow.Visible = true;
            _msg.ForeColor = UiTheme.TextStrong;
            _msg.Text = "판매처에 요청했습니다. 판매처가 전화 등으로 본인임을 확인한 뒤 내주면 [받았는지 확인]을 누르세요. 이 창을 닫으면 다시 요청해야 합니다.";
        }
        catch (System.Exception ex) { _msg.ForeColor = UiTheme.DangerDark; _msg.Text = ex.Message; }
    }

    async Task TakeEscrowAsync()
    {
        // Does nothing until AskEscrowAsync has recorded a request.
        if (_escrowRequest is not { } req) return;
        try
        {
            var phrase = await RemoteBackupService.TakeEscrowAsync(_db, _serial.Text, Biz, req.Id, req.PublicKey);
            // An empty phrase means the phrase has not been released yet. The request is kept so
            // the user can press the button again.
            if (phrase.Length == 0) { _msg.ForeColor = UiTheme.TextStrong; _msg.Text = "아직 판매처가 내주지 않았습니다. 잠시 뒤 다시 눌러 주세요."; return; }
            _phrase.Text = RemoteBackupService.Format(phrase); _takeEscrow.Visible = false;
            _msg.ForeColor = UiTheme.TextStrong; _msg.Text = "복구 문구를 받았습니다. 이번에 꼭 복구 카드로 적어 두세요.";
        }
        catch (System.Exception ex) { _msg.ForeColor = UiTheme.DangerDark; _msg.Text = ex.Message; }
    }

    async Task GoAsync()
    {
        // Red is the default for the validation messages below. The color switches to normal text
        // once work starts.
        _msg.ForeColor = UiTheme.DangerDark;
        if (_remote is null)
        {
            // Pressing Go before loading runs the load first. If the load fails, its error message
            // stays on screen and nothing else runs.
            await LoadAsync();
            if (_remote is null)
            {
                return;
            }
        }
        if (_remote.Files.Count == 0) { _msg.Text = "복원할 백업이 없습니다."; return; }
        // The bounds check covers a missing selection (-1) and any mismatch between list and
        // files.
        var file = _proveOnly ? _remote.Files[0] : (_list.SelectedIndex >= 0 && _list.SelectedIndex < _remote.Files.Count ? _remote.Files[_list.SelectedIndex] : null);
        if (file is null) { _msg.Text = "복원할 백업을 목록에서 선택해 주세요."; return; }
        if (!RemoteBackupService.LooksValid(_phrase.Text)) { _msg.Text = "복구 문구 24글자를 넣어 주세요."; return; }
        // Each file names its KeyId. The matching wrapped key must be in the same list response.
        var key = _remote.Keys.FirstOrDefault(k => k.KeyId == file.KeyId);
        if (key is null) { _msg.Text = "이 백업의 열쇠가 서버에 없습니다. 판매처에 문의해 주세요."; return; }
        // Disabling Go stops a second run while this one awaits. The finally block turns it back
        // on.
        _go.Enabled = false; UseWaitCursor = true; _msg.ForeColor = UiTheme.TextStrong; _msg.Text = "복구 문구를 확인하는 중…";
        try
        {
            var phrase = _phrase.Text;
            // OpenKey runs on a worker thread so the UI stays responsive. A null result means the
            // phrase did not open this key.
            var dek = await System.Threading.Tasks.Task.Run(() => RemoteBackupService.OpenKey(key, phrase));
            if (dek is null) { _msg.ForeColor = UiTheme.DangerDark; _msg.Text = "복구 문구가 맞지 않습니다. 복구 카드를 다시 확인해 주세요."; return; }
            // Proof is sent before any download. In prove-only mode this step is the whole purpose
            // of the dialog.
            await RemoteBackupService.ProveAsync(_db, _serial.Text, Biz, key.KeyId, dek);
            if (_proveOnly)
            {
                DialogResult = System.Windows.Forms.DialogResult.OK; Close(); return;
            }
            // The Progress is created on the UI thread, so each byte count is posted back to it
            // for the label update.
            var progress = new System.Progress<long>(n => _msg.Text = $"내려받는 중… {BackupUi.FormatSize(n)} / {BackupUi.FormatSize(file.Size)}");
            var path = await RemoteBackupService.DownloadAsync(_db, _serial.Text, Biz, file, dek, progress);
            _msg.Text = "내려받아 풀었습니다. 복원 확인 창을 띄웁니다.";
            // The question is asked only when cloud backup is not already on here and
            // LanConfig.RunsSharedJobs is true. Short-circuiting skips the dialog otherwise.
            var keepRemote = !RemoteBackupService.Enabled(_db) && LanConfig.RunsSharedJobs && System.Windows.Forms.MessageBox.Show(
                this,
                "되살린 뒤에도 이 PC에서 클라우드 백업을 이어서 할까요?\n(같은 복구 문구를 그대로 씁니다. 클라우드 백업은 보조 수단이니 USB에도 따로 백업해 주세요.)",
                Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
            if (keepRemote)
            {
                // The last argument tells whether the company-held escrow key is this same key.
                RemoteBackupService.ResumeWith(_db, key.KeyId, dek, phrase, _remote!.EscrowKey == key.KeyId);
            }
            // A confirmed restore sets the restart flag and returns, leaving the resumed cloud
            // settings in place.
            if (BackupUi.ConfirmAndRestore(this, _db, path, true))
            {
                RestartRequested = true;
                return;
            }
            // The user declined the restore, so the cloud settings just written by ResumeWith are
            // cleared again.
            if (keepRemote)
            {
                RemoteBackupService.ClearLocal(_db);
            }
            _msg.Text = "복원하지 않았습니다. 내려받은 장부는 백업 폴더에 남아 있습니다: " + System.IO.Path.GetFileName(path);
        }
        catch (System.Exception ex) { _msg.ForeColor = UiTheme.DangerDark; _msg.Text = ex.Message; }
        finally
        {
            // The form may already be closed and disposed by this point, so its controls are
            // touched only while it still exists.
            if (!IsDisposed)
            {
                _go.Enabled = true;
                UseWaitCursor = false;
            }
        }
    }
}
