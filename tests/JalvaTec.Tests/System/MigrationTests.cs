namespace JalvaTec.Tests;

/// <summary>Moving an old program's records in: the move file from --export-move, read by --import-move.</summary>
public class MigrationTests
{
    [Fact]
    public void MoveFileIsPreviewedFirstAndImportedOnceWithYes()
    {
        using var t = new SystemTestDb();
        var csv = Path.Combine(t.Dir, "거래처.csv");
        File.WriteAllText(csv, "거래처명,사업자번호,전화\r\n가나상회,220-81-62517,041-123-4567\r\n다라마트,,02-555-0101\r\n", new System.Text.UTF8Encoding(true));
        var move = Path.Combine(t.Dir, "이전.bjbmove");
        Assert.Equal(0, MoveExportCli.Run(["--export-move", csv, move, "--type", "excel", "--entity", "store"]));
        Assert.Equal(1, MoveExportCli.Run(["--export-move", csv, Path.Combine(t.Dir, "이전.zip"), "--type", "excel"]));

        BackupService.BackupDirOverride = Path.Combine(t.Dir, "backups");
        BackupService.DatabasePathOverride = t.Db.LedgerPath;
        MigrationCli.SkipRunningCheckForTest = true;
        try
        {
            Assert.True(MigrationCli.TryRun(["--import-move", move], out var code));
            Assert.Equal(0, code);
            Assert.Contains("미리보기만", MigrationCli.LastOutputForTest);
            Assert.Empty(t.Db.GetPartners(PartnerKind.Store));

            Assert.True(MigrationCli.TryRun(["--import-move", move, "--yes"], out code));
            Assert.Equal(0, code);
            Assert.Contains("✔ 백업", MigrationCli.LastOutputForTest);
            Assert.Equal(new[] { "가나상회", "다라마트" }, t.Db.GetPartners(PartnerKind.Store).Select(p => p.Name).OrderBy(n => n));

            Assert.True(MigrationCli.TryRun(["--import-move", move, "--yes"], out code));
            Assert.Equal(2, t.Db.GetPartners(PartnerKind.Store).Count);
            Assert.Contains("이미 있음 2", MigrationCli.LastOutputForTest);
            Assert.False(MigrationCli.TryRun(["--unknown"], out _));
        }
        finally
        {
            MigrationCli.SkipRunningCheckForTest = false;
            BackupService.BackupDirOverride = null;
            BackupService.DatabasePathOverride = null;
        }
    }
}
