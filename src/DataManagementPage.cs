/*
 * Builds a scrolling top-down page of backup and cleanup buttons, and each button hands its work
 * to BackupUi or to a modal CleanupReviewDialog. The status line is read from
 * BackupService.StatusText when the page is built and whenever it is activated. The same refresh
 * is also passed to the backup actions as a callback, or run after the cloud dialog closes.
 */
namespace JalvaTec;

/// <summary>
/// 데이터 관리 — 백업(지금 백업·바깥 위치·다른 백업 파일로 복원·클라우드 백업)과, 오래 안 쓴 거래처·품목 정리를 한 화면에.
/// 일은 BackupUi·BackupService·CleanupReviewDialog 가 하고 이 화면은 그 단추를 모아 둔다.
/// </summary>
internal sealed class DataManagementPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    /// <summary>
    /// A height of 0 in MaximumSize leaves only the width capped at 760, so AutoSize wraps a long
    /// status onto more lines instead of widening the page.
    /// </summary>
    private readonly StandardIconLabel _backupStatus = new() { AutoSize = true, MaximumSize = new Size(760, 0), ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 4, 0, 8) };

    public DataManagementPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(24);
        var wrap = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        wrap.Controls.Add(UiHelpers.Title("데이터 관리"));

        wrap.Controls.Add(Heading("백업"));
        wrap.Controls.Add(_backupStatus);
        var backup = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(780, 0) };
        var now = UiHelpers.PrimaryButton("💾 지금 백업");
        // ShowStatus is handed over so BackupUi can refresh the status line itself once the backup
        // runs.
        now.Click += async (_, _) => await BackupUi.BackupNowAsync(this, _db, now, ShowStatus);
        var external = UiHelpers.SoftButton("외부 백업 위치(USB·NAS)…");
        external.Click += async (_, _) =>
        {
            // FindForm is null while the page is not on a form, so the page itself becomes the
            // dialog owner; the copy runs only when a folder was actually picked.
            if (BackupUi.PickExternalFolder(FindForm() ?? (IWin32Window)this, _db))
                await BackupUi.CopyAfterPickAsync(this, _db, ShowStatus);
        };
        var restore = UiHelpers.SoftButton("📥 다른 백업 파일로 복원…");
        restore.Click += (_, _) => BackupUi.RestoreFromOtherFile(FindForm() ?? (IWin32Window)this, _db);
        var cloud = UiHelpers.OutlineButton("☁ 클라우드 백업 (보조)…");
        // The status is re-read after the cloud dialog closes.
        cloud.Click += (_, _) => { BackupUi.ShowCloudDialog(FindForm() ?? (IWin32Window)this, _db); ShowStatus(); };
        backup.Controls.AddRange(new Control[] { now, external, restore, cloud });
        wrap.Controls.Add(backup);

        wrap.Controls.Add(Heading("정리"));
        wrap.Controls.Add(new StandardIconLabel
        {
            AutoSize = true, MaximumSize = new Size(760, 0), ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 4, 0, 8),
            Text = "오래 거래가 없는 거래처·품목을 골라 '사용 안 함'으로 돌립니다. 지우지 않으니 지난 거래는 그대로 남습니다.",
        });
        var clean = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var partners = UiHelpers.SoftButton("거래처 정리…");
        // The second argument is false here for partners and true for products below; `using`
        // disposes the dialog once the modal call returns.
        partners.Click += (_, _) => { using var d = new CleanupReviewDialog(_db, false); d.ShowDialog(FindForm()); };
        var products = UiHelpers.SoftButton("품목 정리…");
        products.Click += (_, _) => { using var d = new CleanupReviewDialog(_db, true); d.ShowDialog(FindForm()); };
        clean.Controls.AddRange(new Control[] { partners, products });
        wrap.Controls.Add(clean);
        Controls.Add(wrap);
        ShowStatus();
    }

    /// <summary>
    /// The status is re-read on every activation, so backups made since the page was last shown are
    /// reflected.
    /// </summary>
    public void OnActivated() => ShowStatus();

    private void ShowStatus() => _backupStatus.Text = BackupService.StatusText(_db);

    private static StandardIconLabel Heading(string text) => new()
    {
        Text = text, AutoSize = true, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TitleColor, Margin = new Padding(0, 18, 0, 2),
    };
}
