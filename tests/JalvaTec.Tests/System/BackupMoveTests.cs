/*
 * Checks backup listing, guarded scan replacement and restore refusal on temporary ledgers.
 * BackupService takes its folder and database path from static overrides, so the backup tests set
 * both and clear them in finally.
 */
namespace JalvaTec.Tests;

public class BackupMoveTests
{
    [Fact]
    public void DailySnapshotIsListedAsAutomaticWithItsSize()
    {
        using var t = new SystemTestDb();
        var backups = Path.Combine(t.Dir, "backups");
        BackupService.BackupDirOverride = backups;
        BackupService.DatabasePathOverride = t.Db.LedgerPath;
        try
        {
            // includeExternal false keeps the snapshot local. The single entry is automatic,
            // non-empty and labelled 자동.
            var result = BackupService.RunDailySnapshot(t.Db, includeExternal: false);
            Assert.True(result.LocalOk, result.Error);
            var entry = Assert.Single(BackupService.List());
            Assert.True(entry.IsAuto);
            Assert.True(entry.SizeBytes > 0);
            Assert.Equal("자동", BackupService.KindLabel(entry));
        }
        finally
        {
            BackupService.BackupDirOverride = null;
            BackupService.DatabasePathOverride = null;
        }
    }

    [Fact]
    public void ScanIsReplacedOnlyWhenNobodyChangedItFirst()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveAutoScanItem(new AutoScanItem(0, "purchase", DateTime.Today, "가나", "a.jpg", "스캔완료", 1000m, "{}", "폰 03-14 09:30"));
        var stored = t.Db.GetAutoScanItems("purchase", DateTime.Today, DateTime.Today).Single(x => x.Id == id);
        // ReplaceScanIfUnchanged compares against the row as first read. The first call matches
        // and succeeds, while the second still passes the old copy and is refused because the row
        // now differs.
        Assert.True(t.Db.ReplaceScanIfUnchanged(stored, stored with { PartnerName = "가나상회", TotalAmount = 1200m }));
        Assert.False(t.Db.ReplaceScanIfUnchanged(stored, stored with { PartnerName = "다른곳" }));
        // The real id is asked for alongside 999, and its status stays 스캔완료 after the replace.
        Assert.Equal("스캔완료", t.Db.GetAutoScanStatuses(new[] { id, 999L })[id]);
        Assert.Equal("가나상회", t.Db.GetAutoScanItems("purchase", DateTime.Today, DateTime.Today).Single(x => x.Id == id).PartnerName);
    }

    [Fact]
    public void RestoreStopsAndKeepsTheLedgerWhenNoSafetyCopyCanBeMade()
    {
        using var t = new SystemTestDb();
        BackupService.BackupDirOverride = Path.Combine(t.Dir, "backups");
        BackupService.DatabasePathOverride = t.Db.LedgerPath;
        try
        {
            t.Db.SaveSetting("company.name", "예전상회");
            Assert.True(BackupService.RunDailySnapshot(t.Db, includeExternal: false).LocalOk);
            var backup = Assert.Single(BackupService.List()).Path;
            t.Db.SaveSetting("company.name", "지금상회");
            // No file can be made in this folder (even by root), so neither the snapshot nor the
            // raw copy can be written.
            BackupService.BackupDirOverride = "/proc";
            // With no safety copy possible, Restore throws InvalidOperationException. A fresh
            // AppDb on the path still reads 지금상회, not the backup's 예전상회.
            Assert.Throws<InvalidOperationException>(() => BackupService.Restore(t.Db, backup, t.Db.LedgerPath, restoreLayout: false));
            Assert.Equal("지금상회", new AppDb(t.Db.LedgerPath).GetSetting("company.name", ""));
        }
        finally
        {
            BackupService.BackupDirOverride = null;
            BackupService.DatabasePathOverride = null;
        }
    }
}
