using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// <c>화면 쪽 UI</c>:
///   - [BackupWarningBar] 메뉴 아래에 붙는 경고 줄. 상태가 바뀌면 다시 그린다.
///   - [BackupUi] 버튼·파일 선택·복원 확인창 같은 흐름(여러 화면이 함께 쓴다). [Ui.cs](Ui.cs)의
///     UiHelpers처럼 한 군데에 두어 어느 화면에서 백업해도 같은 동작·문구를 보장한다.
/// 업무 규칙은 화면에 넣지 않는다. 폴더 고르기(FolderBrowserDialog)·파일 고르기
/// (OpenFileDialog)·확인창(MessageBox)은 UiHelpers와 같은 표준 윈도우즈 창이다.
/// </summary>

internal sealed class BackupWarningBar : Panel
{
    private readonly AppDb _db;
    private readonly StandardIconLabel _text;
    private readonly LinkLabel _hide;
    /// <summary>
    /// Stays null when the bar is built off a UI thread; then service status changes never repaint
    /// it and only direct RefreshStatus calls do.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    private BackupWarning _current = BackupWarning.None;

    public BackupWarningBar(AppDb db, Action openSettings)
    {
        _db = db;
        // AutoRefresh 콜백은 스레드풀에서 올 수 있다(핵심 로직 쪽 문서 참고).
        _ui = SynchronizationContext.Current;
        Dock = DockStyle.Top;
        Height = 30;
        Visible = false;
        Cursor = Cursors.Hand;
        _text = new StandardIconLabel
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0),
            AutoEllipsis = true,
            Cursor = Cursors.Hand,
        };
        _hide = new LinkLabel
        {
            Text = "30일 동안 안 보기",
            Dock = DockStyle.Right,
            AutoSize = true,
            Padding = new Padding(0, 7, 14, 0),
        };
        _hide.LinkClicked += (_, _) => HideReminder();
        _text.Click += (_, _) => openSettings();
        Click += (_, _) => openSettings();
        new HelpTip().SetToolTip(_text, "눌러서 백업 설정(환경설정 > 백업/복구)을 엽니다.");
        Controls.Add(_text);
        Controls.Add(_hide);
        BackupService.StatusChanged += OnStatusChanged;
        RefreshStatus();
    }

    /// <summary>테스트용 — 지금 보이는 경고.</summary>
    internal BackupWarning CurrentForTest => _current;

    /// <summary>테스트용 — '숨겨도 되는' 경고일 때만 보인다.</summary>
    internal bool HideLinkVisibleForTest => _hide.Visible;

    internal void HideReminderForTest() => HideReminder();

    protected override void Dispose(bool disposing)
    {
        // StatusChanged is static, so without this the service keeps the disposed bar alive and
        // keeps posting to it.
        if (disposing) BackupService.StatusChanged -= OnStatusChanged;
        base.Dispose(disposing);
    }

    private void HideReminder()
    {
        // RefreshStatus still runs, so the bar shows whatever the service reports after a failed
        // hide.
        try { BackupService.HideReminder(_db); } catch (Exception) { /* 환경·권한 등으로 못 쓰면 경고는 그대로 */ }
        RefreshStatus();
    }

    private void OnStatusChanged()
    {
        // Status changes are marshalled here because RefreshStatus touches controls.
        if (_ui == null) return;
        _ui.Post(_ =>
        {
            if (IsDisposed) return;
            RefreshStatus();
        }, null);
    }

    public void RefreshStatus()
    {
        BackupWarning warning;
        // Any failure reading the state hides the bar instead of breaking the form it sits on.
        try { warning = BackupService.CurrentWarning(_db); }
        catch (Exception) { warning = BackupWarning.None; }
        _current = warning;
        if (warning.Level == BackupWarnLevel.None)
        {
            Visible = false;
            return;
        }
        var serious = warning.Level == BackupWarnLevel.Serious;
        // 위험: 붉은 바. 알림: 푸른 바.
        BackColor = serious ? Color.FromArgb(254, 226, 226) : Color.FromArgb(239, 246, 255);
        _text.ForeColor = serious ? Color.FromArgb(153, 27, 27) : Color.FromArgb(30, 64, 175);
        _text.Font = serious ? UiHelpers.HeaderFont : UiHelpers.BaseFont;
        _text.Text = warning.Text;
        // The hide link appears only for dismissable warnings.
        _hide.Visible = warning.Dismissable;
        _hide.LinkColor = _text.ForeColor;
        Visible = true;
    }
}

internal static class BackupUi
{
    /// <summary>
    /// [지금 백업] — 업무 코드에서는 백업이 실패해도 그 일(추가·수정·저장)을 막지 않는다.
    /// 여기(화면의 버튼)는 실패를 보여 주는 쪽이다. 백업 파일 쓰기(장부 크기만큼의
    /// 파일 복사·대형 장부 수 초)는 화면이 멈추지 않게 작업 스레드(Task.Run)에서
    /// 하고, 그 동안 버튼을 잠가 두 번 누르지 않게 한다. 끝나면 화면을 다시 그리고([afterDone])
    /// 결과를 보여 준다.
    /// </summary>
    public static async Task BackupNowAsync(Control owner, AppDb db, Button? button, Action? afterDone = null)
    {
        // If BackupNowFull throws, the finally block restores the cursor and button, and the
        // exception reaches the caller with no message shown.
        if (button != null) button.Enabled = false;
        owner.UseWaitCursor = true;
        BackupRunResult result;
        try
        {
            result = await Task.Run(() => BackupService.BackupNowFull(db));
        }
        finally
        {
            owner.UseWaitCursor = false;
            if (button != null) button.Enabled = true;
        }
        // 기다리는 사이 화면을 닫았을 수 있다: 닫혔으면 아무것도 다시 그리지 않는다.
        if (owner.IsDisposed) return;
        afterDone?.Invoke();
        MessageBox.Show(owner, result.Summary(), "백업",
            MessageBoxButtons.OK, result.AllOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// [설정 바꾸기]/[폴더 고르기] — 외부 백업 위치로 쓸 폴더를 고르게 하고, 고른 폴더를
    /// [BackupService.SetExternalDir]로 저장한다. 실제로 고르고 저장한 경우만 true다.
    /// </summary>
    public static bool PickExternalFolder(IWin32Window owner, AppDb db)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "백업을 한 부 더 둘 폴더를 선택하세요 (USB · NAS · OneDrive/구글 드라이브/MYBOX 같은 동기화 폴더)",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        var existing = BackupService.ExternalDir(db);
        // Start in the saved folder only if it still exists; a failing check leaves the dialog at
        // its default folder.
        try { if (existing.Length > 0 && Directory.Exists(existing)) dialog.InitialDirectory = existing; }
        catch (Exception) { }
        if (dialog.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return false;
        // 드라이브를 통째로 고르면(예 F:\) 그 루트에 장부 백업·보관본이 흩어진다 —
        // 그 드라이브 안에 '바로장부백업' 폴더를 만든다.
        var picked = dialog.SelectedPath.Trim();
        var root = Path.GetPathRoot(picked) ?? "";
        // "F:\" has root "F:\", so it becomes "F:\바로장부백업"; "F:\Data" has root "F:\", which
        // differs, so it is kept.
        if (root.Length > 0 && string.Equals(root.TrimEnd('\\'), picked.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            picked = Path.Combine(root, "바로장부백업");
        // 장부가 들어 있는 폴더 안에 둘 수는 없다: 컴퓨터 하나가 죽으면 장부와 백업이 같이
        // 날아간다.
        var own = Path.GetDirectoryName(BackupService.DatabasePath) ?? AppPaths.DataDir;
        // This also rejects the ledger folder itself, since both paths get the same trailing
        // backslash.
        if (IsInside(picked, own))
        {
            MessageBox.Show(owner, "장부가 들어 있는 폴더 안은 외부 백업 위치가 될 수 없습니다.\n"
                + "USB나 NAS 폴더를 선택해 주세요.", "외부 백업 위치", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        var info = BackupService.DescribeLocation(picked);
        // Only the same-drive case asks, with No as the default; every other kind is saved without
        // a prompt.
        if (info.Kind == BackupLocationKind.SameDrive
            && MessageBox.Show(owner, info.Message + "\n\n그래도 이 폴더로 할까요?", "외부 백업 위치",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;
        BackupService.SetExternalDir(db, picked);
        return true;
    }

    /// <summary>
    /// [PickExternalFolder]로 폴더를 정한 뒤, 자동 백업이 켜져 있으면 지금 장부를 그 폴더에
    /// 한 부 복사해 두고 결과를 보여 준다. 꺼져 있으면 안내만 한다.
    /// </summary>
    public static async Task CopyAfterPickAsync(Control owner, AppDb db, Action? afterDone = null)
    {
        var dir = BackupService.ExternalDir(db);
        // With auto backup off nothing is copied now; the folder is already saved.
        if (!BackupService.AutoEnabled(db))
        {
            MessageBox.Show(owner, "외부 백업 위치를 정했습니다.\n" + dir + "\n\n자동 백업이 꺼져 있어 [지금 백업]을 누를 때만 복사됩니다.",
                "외부 백업 위치");
            afterDone?.Invoke();
            return;
        }
        owner.UseWaitCursor = true;
        BackupRunResult result;
        try
        {
            result = await Task.Run(() => BackupService.RunDailySnapshot(db));
        }
        finally
        {
            owner.UseWaitCursor = false;
        }
        if (owner.IsDisposed) return;
        afterDone?.Invoke();
        if (result.ExternalOk)
            MessageBox.Show(owner, "외부 백업 위치를 지정했습니다.\n" + dir
                + "\n\n오늘 백업본을 해당 위치에 복사했으며, 앞으로 매일 1회 자동 백업됩니다.",
                "외부 백업 위치", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            MessageBox.Show(owner, "외부 백업 위치를 정했지만, 지금은 복사하지 못했습니다.\n" + dir + "\n\n" + result.Error,
                "외부 백업 위치", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>클라우드 백업(보조) 창을 연다.</summary>
    public static void ShowCloudDialog(IWin32Window owner, AppDb db)
    {
        using var form = new RemoteBackupForm(db);
        form.ShowDialog(owner);
    }

    /// <summary>다른 백업 파일(USB·NAS에 둔, 다른 PC에서 가져온 파일 등)을 고른다.</summary>
    public static void RestoreFromOtherFile(IWin32Window owner, AppDb db)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "복원할 백업 파일 고르기 (USB · NAS · 다른 PC에서 가져온 파일)",
            Filter = "바로장부 백업 파일 (*.db)|*.db|모든 파일 (*.*)|*.*",
            CheckFileExists = true,
            RestoreDirectory = true,
        };
        var dir = BackupService.ExternalDir(db);
        try { if (dir.Length > 0 && Directory.Exists(dir)) dialog.InitialDirectory = dir; }
        catch (Exception) { }
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        ConfirmAndRestore(owner, db, dialog.FileName, fromOtherPlace: true);
    }

    /// <summary>
    /// 고른 파일을 복원한다(파일 검사 → 확인 → 관리자 확인 → 복원 → 자동 재시작).
    /// [BackupService.Inspect]로 그 파일을 먼저 읽어 보고, 손상된 파일이면 여기서 멈춘다.
    /// 복원이 실패해도 현재 장부는 [BackupService.Restore]가 안전하게 되돌려 둔다. 복원되면 true.
    /// </summary>
    public static bool ConfirmAndRestore(IWin32Window owner, AppDb db, string path, bool fromOtherPlace = false)
    {
        // Inspect runs before any prompt, so a damaged file stops here before the confirmation and
        // password steps.
        var info = BackupService.Inspect(path);
        if (!info.Ok)
        {
            MessageBox.Show(owner, "이 파일로는 복원할 수 없습니다.\n\n" + info.Problem + "\n\n파일: " + path,
                "복원", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (MessageBox.Show(owner, ConfirmText(info, fromOtherPlace),
                "복원 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes)
            return false;
        // The admin password is asked only after the user has seen the file details and said Yes.
        if (!AdminPasswordDialog.Confirm(owner, db, "백업으로 복원합니다(지금 장부를 백업 때 것으로 바꿈)."))
        {
            MessageBox.Show(owner, "관리자 확인이 되지 않아 복원하지 않았습니다. 장부는 그대로입니다.",
                "복원");
            return false;
        }
        string safetyPath;
        try
        {
            // Restore returns the path of the pre-restore copy, or an empty string when there is
            // none.
            safetyPath = BackupService.Restore(db, path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "복원하지 못했습니다. 장부는 그대로입니다.\n\n" + ex.Message,
                "복원", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        MessageBox.Show(owner, "복원했습니다. 프로그램을 다시 시작합니다."
            + (safetyPath.Length > 0 ? "\n\n(복원하기 전 장부는 '" + Path.GetFileName(safetyPath) + "' 로 보관했습니다.)" : ""),
            "복원");
        // Application.Restart shuts this instance down and starts a new one, so the restored
        // ledger is opened fresh.
        Application.Restart();
        return true;
    }

    internal static string ConfirmText(BackupFileInfo info, bool fromOtherPlace)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("이 백업으로 장부를 되돌릴까요?");
        sb.AppendLine();
        // The ko-KR culture makes "ddd" a Korean day name.
        sb.AppendLine($"· 만든 날짜: {info.CreatedAt.ToString("yyyy-MM-dd (ddd) HH:mm", Korean)}");
        sb.AppendLine($"· 크기: {FormatSize(info.SizeBytes)}");
        if (info.CompanyName.Length > 0) sb.AppendLine($"· 상호: {info.CompanyName}");
        // "#,0" groups thousands, so 12345 shows as "12,345" and zero as "0".
        sb.AppendLine($"· 거래 {info.TransactionCount:#,0}건" + (info.LastTxDate.Length > 0 ? " (마지막 거래일 " + info.LastTxDate + ")" : ""));
        sb.AppendLine($"· 파일: {info.Path}");
        sb.AppendLine();
        sb.AppendLine("⚠ 지금 장부가 이 백업 때의 내용으로 바뀝니다. 그 뒤에 입력한 내용은 사라집니다.");
        sb.AppendLine("지금 장부는 '복원 전' 백업으로 한 번 더 보관하므로, 잘못 선택했으면 그것으로 다시 되돌릴 수 있습니다.");
        if (fromOtherPlace)
            sb.AppendLine("다른 PC의 백업이면 텔레그램 토큰·AI 키처럼 암호로 보관한 값은 이 PC에서 다시 넣어야 할 수 있습니다.");
        sb.Append("복원이 끝나면 프로그램을 다시 시작합니다.");
        return sb.ToString();
    }

    /// <summary>
    /// 1,048,576 bytes gives "1.0 MB"; 512 bytes gives "0.5 KB"; 50 bytes or less, including 0, is
    /// floored to "0.1 KB". Invariant culture keeps the dot as the decimal mark.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes >= 1L << 20
            ? (bytes / 1024.0 / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
            : Math.Max(0.1, bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";

    /// <summary>목록에 보일 때 — "2025-03-14 (금) 09:30".</summary>
    public static string FormatWhen(DateTime when) => when.ToString("yyyy-MM-dd (ddd) HH:mm", Korean);

    private static readonly CultureInfo Korean = CultureInfo.GetCultureInfo("ko-KR");

    private static bool IsInside(string path, string folder)
    {
        try
        {
            // The trailing separator stops "D:\Data2" from counting as inside "D:\Data".
            var p = Path.GetFullPath(path).TrimEnd('\\') + "\\";
            var f = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
            return p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
}
